using System;

namespace SupportLibrary.DebugConsole
{
    public class cDebugConsole
    {
        private static Object debug_lock = new Object();

        public static void Output(String text)
        {
            #if DEBUG
            lock (debug_lock)
            {
                System.Diagnostics.Debug.WriteLine(text);
            }
            #endif
        }

        public static void Clear()
        {
        }
    }
}
