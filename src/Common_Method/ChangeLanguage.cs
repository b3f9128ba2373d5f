/*
 * Switches the current thread's UI culture and re-applies localized designer resources to the
 * controls of a WinForms form or user control. Apply sets the culture first, because
 * ComponentResourceManager.ApplyResources with a name looks values up in the thread's current UI
 * culture. It then builds one resource manager from the container's type and walks the control
 * tree with it. ApplyControlResource sets each control's resources by its Name and descends into
 * child controls, context menus and tool strip items. ApplyToolStripResource descends through menu
 * drop-downs. The SystemDefault overloads feed in the installed OS UI culture.
 */
using System.Globalization;
using System.Windows.Forms;

namespace Common_Method
{
    public class ChangeLanguage
    {
        /// <summary>
        /// Reports the UI culture of the installed operating system, such as "en-US", which does
        /// not change when Apply switches the thread's culture.
        /// </summary>
        public static string InstalledUICulture
        {
            get
            {
                return System.Globalization.CultureInfo.InstalledUICulture.Name;
            }
        }

        public void SystemDefault(Form form)
        {
            this.Apply(form, System.Globalization.CultureInfo.InstalledUICulture.Name);
        }

        public void SystemDefault(UserControl form)
        {
            this.Apply(form, System.Globalization.CultureInfo.InstalledUICulture.Name);
        }

        /// <summary>
        /// A null container is ignored and leaves the thread culture unchanged. An unknown culture
        /// name makes the CultureInfo constructor throw before any resource is applied. Resources
        /// are applied to the container's controls, from one level below the container itself.
        /// </summary>
        public void Apply(ContainerControl form, string language)
        {
            if (form != null)
            {
                //change current culture
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);

                //apply resources
                System.ComponentModel.ComponentResourceManager rm =
                    new System.ComponentModel.ComponentResourceManager(form.GetType());
                // Every nested control and item is looked up in the resources of the container's
                // type, so each one is matched only by its Name within that one resource set.
                foreach (Control control in form.Controls)
                    this.ApplyControlResource(control, rm);
            }
        }

        /// <summary>
        /// A control whose Name has no entry in the resource set keeps its current values. When the
        /// control is a strip, only its items are walked, not its Controls collection. Any control
        /// with a context menu also gets that menu's items localized.
        /// </summary>
        private void ApplyControlResource(Control control, System.ComponentModel.ComponentResourceManager rm)
        {
            // Apply resources.
            rm.ApplyResources(control, control.Name);

            // Check if Control.ContextMenuStrip is NOT null.
            if (control.ContextMenuStrip != null)
            {
                foreach (ToolStripItem toolStripItem in control.ContextMenuStrip.Items)
                    this.ApplyToolStripResource(toolStripItem, rm);
            }
            // If Control is MenuStrip.
            if (control is MenuStrip)
            {
                MenuStrip menuStrip = (MenuStrip)control;
                foreach (ToolStripItem toolStripItem in menuStrip.Items)
                    this.ApplyToolStripResource(toolStripItem, rm);
            }
            // If Control is ToolStrip.
            else if (control is ToolStrip)
            {
                ToolStrip toolStrip = (ToolStrip)control;
                foreach (ToolStripItem toolStripItem in toolStrip.Items)
                    this.ApplyToolStripResource(toolStripItem, rm);
            }
            // If Control is ContextMenuStrip.
            else if (control is ContextMenuStrip)
            {
                ContextMenuStrip contextMenuStrip = (ContextMenuStrip)control;
                foreach (ToolStripItem toolStripItem in contextMenuStrip.Items)
                    this.ApplyToolStripResource(toolStripItem, rm);
            }
            // Otherwise, Control has child Control.
            else if (control.Controls.Count > 0)
            {
                foreach (Control childControl in control.Controls)
                    this.ApplyControlResource(childControl, rm);
            }
        }

        /// <summary>
        /// Recursing through DropDownItems reaches submenus at any depth. Items of any other kind
        /// are localized but not descended into.
        /// </summary>
        private void ApplyToolStripResource(ToolStripItem toolStripItem, System.ComponentModel.ComponentResourceManager rm)
        {
            // Apply resources.
            rm.ApplyResources(toolStripItem, toolStripItem.Name);

            // If ToolStripItem is ToolStripMenuItem.
            if (toolStripItem is ToolStripMenuItem)
            {
                ToolStripMenuItem toolStripMenuItem = (ToolStripMenuItem)toolStripItem;
                foreach (ToolStripItem childToolStripItem in toolStripMenuItem.DropDownItems)
                    this.ApplyToolStripResource(childToolStripItem, rm);
            }
        }
    }
}
