/*
 * Time helpers built on DateTime.Now ticks, which are 100 ns units, plus a wrapper around the
 * Windows multimedia timer-resolution calls. cTimePeriod reads the supported period range once in
 * its static constructor. It then allows one timeBeginPeriod at a time and remembers the value so
 * StopTimePeriod can end it with the same period. cTime scales ticks into coarser units through
 * eDeltaFormat divisors and formats times with the invariant culture. It can also return the
 * current time after a short random sleep.
 */
using System;
using System.Threading;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;

namespace SupportLibrary.Time
{
    internal static class cTimePeriod
    {
        private const string WINMM = "winmm.dll";
        /// <summary>
        /// True only when timeGetDevCaps succeeded; StartTimePeriod and StopTimePeriod return false
        /// otherwise.
        /// </summary>
        internal static bool is_valid = false;

        // timeGetDevCaps
        [DllImport(WINMM, ExactSpelling = true)]
        static extern int timeGetDevCaps(ref TIMECAPS ptc, int cbtc);
        [StructLayout(LayoutKind.Sequential)]
        private struct TIMECAPS
        {
            internal int wPeriodMin;
            internal int wPeriodMax;
        }
        private static TIMECAPS timeCapabilities;
        internal static int MinimumPeriod { get { return timeCapabilities.wPeriodMin; } }
        internal static int MaximumPeriod { get { return timeCapabilities.wPeriodMax; } }

        // timeBeginPeriod
        [DllImport(WINMM, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int timeBeginPeriod(int uMilliseconds);

        // timeEndPeriod
        [DllImport(WINMM, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int timeEndPeriod(int uMilliseconds);

        static cTimePeriod()
        {
            is_valid = false;
            // timeGetDevCaps returns 0 on success and fills in the minimum and maximum periods in
            // milliseconds.
            if (timeGetDevCaps(ref timeCapabilities, Marshal.SizeOf(typeof(TIMECAPS))) == 0)
            {
                is_valid = true;
            }
        }

        private static bool timePeriod_is_set = false;
        private static int set_period = 0;
        internal static bool StartTimePeriod(int period)
        {
            if (is_valid)
            {
                // A second start while a period is set does nothing and still returns true. A
                // period outside the device range, or a failing timeBeginPeriod, leaves nothing
                // set and returns false.
                if ((timePeriod_is_set == false) && (period >= timeCapabilities.wPeriodMin) && (period <= timeCapabilities.wPeriodMax))
                {
                    if (timeBeginPeriod(period) == 0)
                    {
                        timePeriod_is_set = true;
                        set_period = period;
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
                if (timePeriod_is_set == true)
                {
                    // timeEndPeriod must receive the value that was passed to timeBeginPeriod,
                    // hence set_period. The method returns true when no period is set afterwards,
                    // including when none was set at all.
                    if (timeEndPeriod(set_period) == 0)
                    {
                        timePeriod_is_set = false;
                    }
                }
            
                return !timePeriod_is_set;
            }
            return false;
        }
    }



    public static class cTime
    {
        public enum eDeltaFormat
        {

            /// <summary>
            /// Each value divides DateTime ticks of 100 ns. MINUTE is 600,000,000, which still fits
            /// the int cast used below. NORMALIZED and NANOSECOND_100 are both 1, so they yield raw
            /// ticks.
            /// </summary>
            MINUTE          = 1000 * 1000 * 10 * 60,
            SECOND          = 1000 * 1000 * 10,
            MILLISECOND     = 1000 * 10,
            MICROSECOND     = 10,
            NANOSECOND_100  = 1,
            NORMALIZED      = 1
        };

        /// <summary>
        /// The shared default format for the overloads without a format argument, so changing it
        /// affects every such caller.
        /// </summary>
        public static string timeformat = "yyyy-MM-dd HH:mm:ss.fff";

        public static long GetTicks()
        {
            return (System.DateTime.Now.Ticks);
        }

        public static long GetTicks(DateTime time)
        {
            return (time.Ticks);
        }

        public static string GetClockTimeFromTicks(long ticks)
        {
            // new DateTime(ticks) throws ArgumentOutOfRangeException for ticks outside the
            // DateTime range.
            return (GetClockTime(new DateTime(ticks)));
        }

        public static string GetClockTimeFromTicks(long ticks, String format)
        {
            return (GetClockTime(new DateTime(ticks), format));
        }

        public static long GetNow(cTime.eDeltaFormat now_format)
        {
            // Whole units elapsed since the start of year 1 in local time, truncated. With SECOND,
            // the tick count is divided by 10,000,000.
            return ((System.DateTime.Now.Ticks / (int)now_format));
        }

        public static long GetDelta(cTime.eDeltaFormat delta_and_timestamp_format, long timestamp)
        {
            // timestamp must come from GetNow with the same format. Each end is truncated
            // separately, so a gap of 2.5 s measured in SECOND comes out as 2 or 3.
            return ((System.DateTime.Now.Ticks / (int)delta_and_timestamp_format) - timestamp);
        }

        public static long GetDelta(cTime.eDeltaFormat delta_format, DateTime time)
        {
            // Both times are truncated to whole units before subtracting. Two times 0.1 s apart,
            // on either side of a second boundary, give a SECOND delta of 1.
            return ((System.DateTime.Now.Ticks / (int)delta_format) - (time.Ticks / (int)delta_format));
        }

        public static int GetMicrosecondsOnly(DateTime time)
        {
            // Ticks divided by 10 are microseconds, and % 1000 keeps the part below one
            // millisecond, 0 to 999. Ticks ending in 1234567 give 123456, then 456.
            return ((int)((time.Ticks/10) % 1000));
        }

        public static string GetClockTimeNow()
        {
            return (System.DateTime.Now.ToString(timeformat, CultureInfo.InvariantCulture));
        }

        public static string GetClockTimeNow(String format)
        {
            return (System.DateTime.Now.ToString(format, CultureInfo.InvariantCulture));
        }

        public static string GetClockTime(DateTime time)
        {
            return (time.ToString(timeformat, CultureInfo.InvariantCulture));
        }

        public static string GetClockTime(DateTime time, String format)
        {
            return (time.ToString(format, CultureInfo.InvariantCulture));
        }

        public static bool StartTimePeriod(int period_in_ms)
        {
            return cTimePeriod.StartTimePeriod(period_in_ms);
        }

        public static bool StopTimePeriod()
        {
            return cTimePeriod.StopTimePeriod();
        }

        public static DateTime GetRandomDateTimeNow(int jitter_ms)
        {
            // a random timestamp that wont for no reason
            if ( jitter_ms <= 0 )
            {
                jitter_ms = 100;
            }
            // Seeding from the low 32 bits of the clock gives a different sequence for calls made
            // at different ticks; the thread's ID is mixed in, so threads calling at the same tick
            // get different sequences too.
            System.Threading.Thread.Sleep(new Random((int)(System.DateTime.Now.Ticks & 0x00000000FFFFFFFF) ^ Thread.CurrentThread.ManagedThreadId).Next(0, jitter_ms));
            // The result is later than the call by the sleep, 0 to jitter_ms - 1 ms, since
            // Random.Next excludes its upper bound.
            return DateTime.Now;
        }
    }
}
