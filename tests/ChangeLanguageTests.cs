/*
 * Checks that ChangeLanguage.Apply switches the thread's UI culture and reloads the texts of a
 * form's button, menu items and context-menu item, and that SystemDefault returns to the installed
 * UI culture.
 */
using Common_Method;
using System.Globalization;
using System.Threading;
using Xunit;

namespace Tests
{
    public class ChangeLanguageTests
    {
        /// <summary>
        /// Reads one text of each kind the form holds: the button, the menu items and the
        /// context-menu item.
        /// </summary>
        static string[] Texts(LanguageForm form)
        {
            return new[] { form.button.Text, form.fileMenuItem.Text, form.openMenuItem.Text, form.copyMenuItem.Text };
        }

        [Fact]
        public void ApplySwitchesTheTextsOfControlsMenusAndContextMenus()
        {
            // Apply changes the culture of the whole thread, so the old one is restored in finally
            // for the tests that follow.
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            string[] neutral = { "Send", "File", "Open", "Copy" };
            string[] french = { "Envoyer", "Fichier", "Ouvrir", "Copier" };
            ChangeLanguage language = new ChangeLanguage();
            try
            {
                using (LanguageForm form = new LanguageForm())
                {
                    language.Apply(form, "fr-FR");
                    Assert.Equal(french, Texts(form));
                    Assert.Equal("fr-FR", Thread.CurrentThread.CurrentUICulture.Name);

                    // A null form leaves the culture unchanged.
                    language.Apply(null, "en-US");
                    Assert.Equal("fr-FR", Thread.CurrentThread.CurrentUICulture.Name);

                    language.Apply(form, "en-US");
                    Assert.Equal(neutral, Texts(form));

                    language.Apply(form, "fr-FR");
                    language.SystemDefault(form);
                    Assert.Equal(CultureInfo.InstalledUICulture.Name, Thread.CurrentThread.CurrentUICulture.Name);
                    // The expected texts depend on the machine's installed language.
                    Assert.Equal(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "fr" ? french : neutral, Texts(form));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }
    }
}
