// Stand-in for the maker's BarcodePrinter_API library, which no registry serves: only the
// connection members that Atmel_Module calls. The library's caller hands in the real connection.
namespace BarcodePrinter_API.Comm
{
    public interface IPrinterConnection
    {
        void Write(byte[] data);

        void Write(byte[] data, int offset, int count);

        /// <summary>
        /// Returns the count of bytes read, or 0 when nothing came.
        /// </summary>
        int Read(byte[] buffer, int offset, int count);
    }
}
