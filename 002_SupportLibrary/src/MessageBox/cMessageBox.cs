using System.Windows.Forms;

namespace SupportLibrary.MessageBox
{
    public static class cMessageBox
    {
        /// <summary>
        /// Shows a modal message box with an OK button and blocks the calling thread until it is
        /// confirmed.
        /// </summary>
        public static DialogResult Show(string text, string caption)
        {
            return System.Windows.Forms.MessageBox.Show(text, caption);
        }
    }
}
