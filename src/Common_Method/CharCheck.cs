namespace Common_Method
{
    /// <summary>
    /// Character checks used by ConvertFunction before it converts a string; every character of
    /// the string must pass, and an empty string passes.
    /// </summary>
    public class CharCheck
    {
        public static bool IsDigit(string s)
        {
            foreach (char c in s)
            {
                if (c < '0' || c > '9')
                    return false;
            }
            return true;
        }

        public static bool IsHex(string s)
        {
            foreach (char c in s)
            {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                    return false;
            }
            return true;
        }

        public static bool Is0x20To0x7F(string s)
        {
            foreach (char c in s)
            {
                if (c < 0x20 || c > 0x7F)
                    return false;
            }
            return true;
        }
    }
}
