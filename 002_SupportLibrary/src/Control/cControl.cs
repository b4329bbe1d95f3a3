using System.Reflection;
using System.Windows.Forms;

namespace SupportLibrary.Control
{
    public static class cControl
    {
        // Set double buffered true on all complicated controls that we need speed in.
        public static void SetDoubleBuffered(System.Windows.Forms.Control control)
        {
            // Setting DoubleBuffered (otherwise flicker issues)
            typeof(System.Windows.Forms.Control).InvokeMember("DoubleBuffered", BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic, null, control, new object[] { true });
        }
    }
}
