/*
 * Gives tests a form whose menu items sit inside a MenuStrip drop-down and a button's
 * ContextMenuStrip, so code that applies localized texts can be checked on items that Controls
 * does not list.
 */
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// A small form whose texts come from LanguageForm.resx and LanguageForm.fr.resx, as a
    /// designer-made form's do.
    /// </summary>
    public class LanguageForm : Form
    {
        public Button button = new Button { Name = "button" };
        public MenuStrip menuStrip = new MenuStrip { Name = "menuStrip" };
        public ToolStripMenuItem fileMenuItem = new ToolStripMenuItem { Name = "fileMenuItem" };
        public ToolStripMenuItem openMenuItem = new ToolStripMenuItem { Name = "openMenuItem" };
        public ToolStripMenuItem copyMenuItem = new ToolStripMenuItem { Name = "copyMenuItem" };

        /// <summary>
        /// Items are nested before the controls are added, giving two levels under menuStrip and
        /// one under the button's context menu.
        /// </summary>
        public LanguageForm()
        {
            fileMenuItem.DropDownItems.Add(openMenuItem);
            menuStrip.Items.Add(fileMenuItem);
            button.ContextMenuStrip = new ContextMenuStrip();
            button.ContextMenuStrip.Items.Add(copyMenuItem);
            Controls.Add(button);
            Controls.Add(menuStrip);
        }
    }
}
