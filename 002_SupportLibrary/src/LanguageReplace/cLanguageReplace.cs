/*
 * Recursively translates a WinForms control tree by treating each control's current Text as a
 * resource key in the resources tied to the given type.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Resources;

namespace SupportLibrary.LanguageReplace
{
    using Control = System.Windows.Forms.Control;
    public static class cLanguageReplace
    {
        public static void Replace(Control c, Type t)
        {
            if (c != null)
            {
                ResourceManager res_man = new ResourceManager(t);

                string res_string = res_man.GetString(c.Text);
                // Text that has no matching resource is left as it is, and the children are still
                // visited.
                if (res_string != null)
                {
                    c.Text = res_string;
                }

                foreach (Control control in c.Controls)
                {
                    Replace(control, t);
                }
            }
        }
    }
}
