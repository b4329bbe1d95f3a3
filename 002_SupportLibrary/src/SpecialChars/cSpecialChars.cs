/*
 * Exposes a special character as a shared one-character string.
 */
using System;
using System.Windows.Forms;

namespace SupportLibrary.SpecialChars
{
    public static class cSpecialChars
    {
        /// <summary>
        /// Code 181 becomes a one-character string when the class first initializes.
        /// </summary>
        public static string micro = Convert.ToString(Convert.ToChar(181));
    }
}
