/*
 * Provides conversions between integers, names and enum values, with checks that reject values the
 * enum does not define instead of throwing. Integer input is tested by comparing
 * Enum.ToObject(...).ToString() with the plain number, and name input by an ordinal comparison
 * against Enum.GetNames. Each Get method calls the matching IsFromEnum before converting, so
 * failures end as null, default(T) or a caller-supplied fallback. The ref-returning IsFromEnum
 * overloads run that check and then the matching GetEnum<T> call, so they validate twice.
 */
using System;
using System.Linq;

namespace SupportLibrary.Enum
{
    public static class cEnum
    {
        public static int GetValue(System.Enum enumeration)
        {
            // Convert.ToInt32 converts the underlying value, so an enum whose underlying value
            // lies outside the Int32 range makes this throw an OverflowException.
            return Convert.ToInt32(enumeration);
        }

        public static object GetEnum(Type t, Int32 value)
        {
            if(IsFromEnum(t, value))
            {
                try
                {
                    return System.Enum.ToObject(t, value);
                }
                catch
                {

                }
            }
            return null;
        }

        /// <summary>
        /// For an enum, default(T) is its zero value, which may be a defined member, so callers
        /// cannot tell a failed lookup from a real zero; the default_value overload or IsFromEnum
        /// with ref avoids this.
        /// </summary>
        public static T GetEnum<T>(Int32 value)
        {
            object o = GetEnum(typeof(T), value);
            if(o == null) return default(T);
            return (T)o;
        }

        public static T GetEnum<T>(Int32 value, T default_value)
        {
            object o = GetEnum(typeof(T), value);
            if (o == null) return default_value;
            return (T)o;
        }

        /// <summary>
        /// This function checks if the value is from an enum.
        /// </summary>
        public static bool IsFromEnum(Type t, Int32 value)
        {
            try
            {
                // An undefined value formats as its number, so a differing string means a name was
                // found: with enum {A=0, B=1}, value 1 gives "B" != "1" (true) and value 5 gives
                // "5" == "5" (false). For a [Flags] enum, a combination such as "A, B" also counts
                // as defined.
                if (System.Enum.ToObject(t, value).ToString() != value.ToString()
                    )
                {
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// This function checks if the value is from an enum.
        /// </summary>
        public static bool IsFromEnum<T>(Int32 value)
        {
            return IsFromEnum(typeof(T), value);
        }

        /// <summary>
        /// This function checks if the value is from an enum and returns the enum value on success.
        /// </summary>
        public static bool IsFromEnum<T>(Int32 value, ref T enumeration)
        {
            if(IsFromEnum<T>(value))
            {
                // enumeration is written only on success and keeps its incoming value otherwise.
                enumeration = GetEnum<T>(value);
                return true;
            }
            return false;
        }

        public static int GetCountOfEnum<T>()
        {
            // Counts names, so two names that share one value are both counted.
            string[] enums = System.Enum.GetNames(typeof(T));
            if (enums == null) return 0;
            else return enums.Length;
        }

        public static object GetEnum(Type t, string value, bool ignore_case)
        {
            // Unlike Enum.Parse, the check accepts only a single exact member name, so numeric
            // strings such as "1" and comma lists such as "A, B" are rejected.
            if (IsFromEnum(t, value, ignore_case))
            {
                try
                {
                    return System.Enum.Parse(t, value, ignore_case);
                }
                catch
                {

                }
            }

            return null;
        }

        public static T GetEnum<T>(string value, bool ignore_case)
        {
            object o = GetEnum(typeof(T), value, ignore_case);
            if (o == null) return default(T);
            return (T)o;
        }

        public static T GetEnum<T>(string value, bool ignore_case, T default_value)
        {
            object o = GetEnum(typeof(T), value, ignore_case);
            if (o == null) return default_value;
            return (T)o;
        }

        public static bool IsFromEnum(Type t, string value, bool ignore_case)
        {
            // Enum.GetNames is called outside any try, so a non-enum type throws here instead of
            // returning false as the integer path does.
            string[] enums = System.Enum.GetNames(t);
            if (ignore_case)
            {
                foreach (string name in enums)
                {
                    // A null value never equals a name, so null input yields false.
                    if (name.Equals(value, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            else
            {
                foreach (string name in enums)
                {
                    if (name.Equals(value, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool IsFromEnum<T>(string value, bool ignore_case)
        {
            return IsFromEnum(typeof(T), value, ignore_case);
        }

        public static bool IsFromEnum<T>(string value, bool ignore_case, ref T enumeration)
        {
            if (IsFromEnum<T>(value, ignore_case))
            {
                enumeration = GetEnum<T>(value, ignore_case);
                return true;
            }
            return false;
        }
    }
}
