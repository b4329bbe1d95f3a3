/*
 * Raises the Windows multimedia timer resolution. The static constructor queries the device's
 * period range once and sets is_valid. StartTimePeriod requests a period inside that range and
 * records it, and StopTimePeriod releases that recorded period. Only one period is held at a time:
 * a second start returns true without changing it, so a stop must come before any new period can
 * be set.
 */
using System.Runtime.InteropServices;

namespace SupportLibrary.Time
{
    static class cWindowsTimerResolution
    {
        // Constants
        private const string WINMM = "winmm.dll";
        private const int TIME_NOERROR = 0;

        // Publics
        internal static bool is_valid = false;

        // timeGetDevCaps
        private struct TIMECAPS
        {
            internal int wPeriodMin;
            internal int wPeriodMax;
        }
        private static TIMECAPS timeCapabilities;
        [DllImport(WINMM, ExactSpelling = true)]
        private static extern int timeGetDevCaps(ref TIMECAPS ptc, int cbtc);

        // Publics
        internal static int MinimumPeriod { get { return timeCapabilities.wPeriodMin; } }
        internal static int MaximumPeriod { get { return timeCapabilities.wPeriodMax; } }

        // timeBeginPeriod
        [DllImport(WINMM, SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static extern int timeBeginPeriod(int uMilliseconds);
        // timeEndPeriod
        [DllImport(WINMM, SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static extern int timeEndPeriod(int uMilliseconds);

        private static bool timePeriod_is_set = false;
        private static int set_period;

        static cWindowsTimerResolution()
        {
            // Passing the struct size lets timeGetDevCaps fill both fields; on failure is_valid
            // stays false and both start and stop return false.
            if (timeGetDevCaps(ref timeCapabilities, Marshal.SizeOf(typeof(TIMECAPS))) == TIME_NOERROR) is_valid = true;
        }

        internal static bool StartTimePeriod(int period)
        {
            if (is_valid)
            {
                if (!timePeriod_is_set)
                {
                    // A period outside the reported range is rejected without calling
                    // timeBeginPeriod, so the method returns false.
                    if (period >= timeCapabilities.wPeriodMin && period <= timeCapabilities.wPeriodMax)
                    {
                        if (timeBeginPeriod(period) == TIME_NOERROR)
                        {
                            timePeriod_is_set = true;
                            set_period = period;
                        }
                    }
                }
                return timePeriod_is_set;
            }
            return false;
        }

        internal static bool StopTimePeriod()
        {
            if (is_valid)
            {
                if (timePeriod_is_set)
                {
                    // The end call must use the value given to the begin call, which is why
                    // set_period is stored; if it fails the flag stays set and false is returned.
                    if (timeEndPeriod(set_period) == TIME_NOERROR)
                    {
                        timePeriod_is_set = false;
                    }
                }
                return !timePeriod_is_set;
            }
            return false;
        }
    }
}
