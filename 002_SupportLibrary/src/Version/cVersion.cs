/*
 * Compares and encodes dotted version strings by parsing them with System.Version. Every parse
 * error is swallowed: the comparisons return false and GetVersionValue returns 0. So a false from
 * IsEqual does not imply that IsGreater or IsLess is true.
 */
using System;

namespace SupportLibrary.Version
{
    public static class cVersion
    {

        // ---------------------------------- PUBLIC ------------------------------------- //

        public static bool IsEqual(string version, string cmp_with_version)
        {
            try
            {
                System.Version v1 = new System.Version(version);
                System.Version v2 = new System.Version(cmp_with_version); 
                // System.Version treats a missing component as lower than 0, so "1.2" is less than
                // "1.2.0".
                return (v1.CompareTo(v2) == 0);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsGreater(string version, string cmp_with_version)
        {
            try
            {
                System.Version v1 = new System.Version(version);
                System.Version v2 = new System.Version(cmp_with_version);
                return (v1.CompareTo(v2) > 0);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsLess(string version, string cmp_with_version)
        {
            try
            {
                System.Version v1 = new System.Version(version);
                System.Version v2 = new System.Version(cmp_with_version);
                return (v1.CompareTo(v2) < 0);
            }
            catch
            {
                return false;
            }
        }

        public static int GetVersionValue(string version, int truncate_decimals = 0)
        {
            
            int ret_val = 0; 
            try
            {
                System.Version v1 = new System.Version(version);
                ret_val = v1.Major * 1000 + v1.Minor * 100 + v1.Build * 10 + v1.Revision;
            }
            catch
            {
                ret_val = 0;
            }

            // Each step drops one decimal digit, up to four, so 1234 with truncate_decimals 2
            // becomes 12. A value of zero or less leaves the result unchanged.
            for (int i = 0; (i < truncate_decimals) && (i < 4); i++)
            {
                ret_val /= 10;    
            }

            return ret_val;
        }

    }
}
