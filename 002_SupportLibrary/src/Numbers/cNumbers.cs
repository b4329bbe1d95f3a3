/*
 * Numeric helpers for clipping values to a range, with optional replacement values and rounding,
 * for away-from-zero rounding and midpoints, and for loose equality tests between byte arrays and
 * integer primitives. Every short Clip overload forwards to the five-argument form of its type,
 * passing max and min as their own replacements. Every ref overload writes that result back, and
 * the nullable ref overloads leave a null untouched. CompareObject dispatches on the runtime types
 * of two boxed values. When one side is a byte[], it turns the integer into little-endian bytes
 * and hands off to the array Compare, which treats missing high bytes as zero.
 */
using System;
using System.Linq;

namespace SupportLibrary.Numbers
{
    public static class cNumbers
    {
        // clip with separated default values in case we hit the upper bound
        public static double Clip(double value, double max, double min, double default_max, double default_min, bool round)
        {
            // The max test runs first, so if max is below min, a value above max takes default_max
            // without ever being tested against min. For example, value 5 with max 3 and min 10
            // returns default_max. A NaN value fails both comparisons and passes through
            // unchanged, and rounding NaN keeps it NaN.
            if (value > max)
            {
                // The replacement need not equal the bound: with max 100 and default_max 0, an
                // input of 120 comes back as 0 rather than 100.
                value = default_max;
            }
            else if (value < min)
            {
                value = default_min;
            }

            // Rounding runs after any replacement, so a default value is rounded too. With round
            // set, 7.5 inside the range becomes 8 through the away-from-zero Round below.
            if (round)
            {
                return (Round(value));
            }

            return value;
        }

        public static double Clip(double value, double max, double min, double default_max, double default_min, int digits)
        {
            // The order of tests is the same as in the bool overload, but the result is always
            // rounded to the given number of decimal digits. For example, 3.14159 with digits 2
            // returns 3.14, and a replaced default is rounded as well.
            if (value > max)
            {
                value = default_max;
            }
            else if (value < min)
            {
                value = default_min;
            }

            // Math.Round throws ArgumentOutOfRangeException when digits is outside 0 to 15,
            // whether or not the value was clipped.
            return (Round(value, digits));
        }

        public static long Clip(long value, long max, long min, long default_max, long default_min)
        {
            // The integer overloads follow the same order of tests without rounding; the long,
            // int, uint, byte and UInt16 forms differ only in type.
            if (value > max)
            {
                value = default_max;
            }
            else if (value < min)
            {
                value = default_min;
            }

            return value;
        }

        public static int Clip(int value, int max, int min, int default_max, int default_min)
        {
            if (value > max)
            {
                value = default_max;
            }
            else if (value < min)
            {
                value = default_min;
            }

            return value;
        }

        public static uint Clip(uint value, uint max, uint min, uint default_max, uint default_min)
        {
            if (value > max)
            {
                value = default_max;
            }
            else if (value < min)
            {
                value = default_min;
            }

            return value;
        }

        public static byte Clip(byte value, byte max, byte min, byte default_max, byte default_min)
        {
            if (value > max)
            {
                value = default_max;
            }
            else if (value < min)
            {
                value = default_min;
            }

            return value;
        }

        public static UInt16 Clip(UInt16 value, UInt16 max, UInt16 min, UInt16 default_max, UInt16 default_min)
        {
            if (value > max)
            {
                value = default_max;
            }
            else if (value < min)
            {
                value = default_min;
            }

            return value;
        }

        // clip with same default value in case we hit the upper bound
        public static double Clip(double value, double max, double min)
        {
            // Passing max and min as their own replacements turns the general form into a plain
            // clamp. Clip(12.0, 10.0, 0.0) returns 10.0 and Clip(-3.0, 10.0, 0.0) returns 0.0,
            // with no rounding.
            return (Clip(value, max, min, max, min, false)); 
        }

        public static double Clip(double value, double max, double min, int digits)
        {
            // Clamps, then always rounds to digits places. Clip(10.456, 10.0, 0.0, 1) returns 10.0
            // through the max clamp, and Clip(4.25, 10.0, 0.0, 1) returns 4.3 through
            // away-from-zero rounding.
            return (Clip(value, max, min, max, min, digits));
        }

        public static long Clip(long value, long max, long min)
        {
            // These are integer clamps: for int, Clip(300, 255, 0) returns 255. The byte and
            // UInt16 forms can only clip inside the range their type already holds.
            return (Clip(value, max, min, max, min));
        }

        public static int Clip(int value, int max, int min)
        {
            return (Clip(value, max, min, max, min));
        }

        public static uint Clip(uint value, uint max, uint min)
        {
            return (Clip(value, max, min, max, min));
        }

        public static byte Clip(byte value, byte max, byte min)
        {
            return (Clip(value, max, min, max, min));
        }

        public static UInt16 Clip(UInt16 value, UInt16 max, UInt16 min)
        {
            return (Clip(value, max, min, max, min));
        }

        // overloaded by reference functions

        public static void Clip(ref double value, double max, double min)
        {
            // The ref overloads write the clamped result over the caller's variable, so a value
            // already in range is assigned back unchanged.
            value = (Clip(value, max, min, max, min, false));    
        }

        public static void Clip(ref double value, double max, double min, int digits)
        {
            value = (Clip(value, max, min, max, min, digits));
        }

        public static void Clip(ref long value, long max, long min)
        {
            value = (Clip(value, max, min, max, min));
        }

        public static void Clip(ref int value, int max, int min)
        {
            value = (Clip(value, max, min, max, min));
        }

        public static void Clip(ref uint value, uint max, uint min)
        {
            value = (Clip(value, max, min, max, min));
        }

        public static void Clip(ref byte value, byte max, byte min)
        {
            value = (Clip(value, max, min, max, min));
        }

        public static void Clip(ref UInt16 value, UInt16 max, UInt16 min)
        {
            value = (Clip(value, max, min, max, min));
        }

        public static void Clip(ref double? value, double max, double min)
        {
            // A null value is left null. A present value is copied out, clamped through the
            // non-nullable ref overload and stored back, so 15 with max 10 becomes 10.
            if ( value != null )
            {
                double temp = (double)value;
                Clip(ref temp, max, min);
                value = temp;
            }
        }

        public static void Clip(ref double? value, double max, double min, int digits)
        {
            // Null stays null; otherwise the value is clamped and then rounded to digits places,
            // as in the non-nullable overload.
            if (value != null)
            {
                double temp = (double)value;
                Clip(ref temp, max, min, digits);
                value = temp;
            }
        }

        public static void Clip(ref long? value, long max, long min)
        {
            // The integer nullable overloads below follow the same null-preserving pattern:
            // unwrap, clamp, rewrap.
            if (value != null)
            {
                long temp = (long)value;
                Clip(ref temp, max, min);
                value = temp;
            }
        }

        public static void Clip(ref int? value, int max, int min)
        {
            if (value != null)
            {
                int temp = (int)value;
                Clip(ref temp, max, min);
                value = temp;
            }
        }

        public static void Clip(ref uint? value, uint max, uint min)
        {
            if (value != null)
            {
                uint temp = (uint)value;
                Clip(ref temp, max, min);
                value = temp;
            }
        }

        public static void Clip(ref byte? value, byte max, byte min)
        {
            if (value != null)
            {
                byte temp = (byte)value;
                Clip(ref temp, max, min);
                value = temp;
            }
        }

        public static void Clip(ref UInt16? value, UInt16 max, UInt16 min)
        {
            if (value != null)
            {
                UInt16 temp = (UInt16)value;
                Clip(ref temp, max, min);
                value = temp;
            }
        }

        // default implementation with rounding to a half-integer value
        public static double Round(double value)
        {
            // MidpointRounding.AwayFromZero sends 2.5 to 3 and -2.5 to -3, where Math.Round's
            // default to-even rule would give 2 and -2. Values that are not exactly halfway round
            // to the nearest integer either way.
            return Math.Round(value, MidpointRounding.AwayFromZero);
        }

        public static double Round(double value, int digits)
        {
            // The same midpoint rule applies at a chosen number of decimals, and digits must lie
            // in 0 to 15. Because the input is binary floating point, a literal such as 2.675 is
            // stored just below halfway and rounds to 2.67.
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        public static double RoundWithZeroProtection(double value)
        {
            // Rounds as Round does, then keeps a nonzero input from collapsing to zero. So 0.3
            // becomes 1.0 and -0.4 becomes -1.0, while exactly 0.0 stays 0.0 and 0.7 becomes 1.0
            // by normal rounding.
            double result = Round(value);
            if ( (result == 0.0) && (value > 0.0) )
            {
                result = 1.0;
            }
            else if ((result == 0.0) && (value < 0.0))
            {
                result = -1.0;
            }
            return result;
        }

        // calculate the Median of two values
        public static double Mid(double value1, double value2)
        {
            // Computed as the smaller value plus half the gap, which gives the mean in either
            // argument order. Mid(8, 2) and Mid(2, 8) both return 2 + (8 - 2) / 2 = 5.
            return Min(value1, value2) + ( (Max(value1, value2) - Min(value1, value2)) / 2);
        }
        public static double Mid(double value1, double value2, int digits)
        {
            // This overload calls Math.Round without a midpoint argument, so ties go to the even
            // neighbour, unlike Round above. Mid(1, 2, 0) is 1.5 and returns 2, but Mid(2, 3, 0)
            // is 2.5 and also returns 2.
            return Math.Round(Mid(value1, value2), digits);
        }

        // minimum
        public static double Min(double value1, double value2)
        {
            // Math.Min and Math.Max return NaN when either argument is NaN, so Mid does too.
            return Math.Min(value1, value2);
        }

        // maximum
        public static double Max(double value1, double value2)
        {
            return Math.Max(value1, value2);
        }

        // compare two different unknown data types
        public static bool CompareObject(object value1, object value2, bool reverse_array)
        {
            // A null on either side gives false. The test is numeric equality across integer
            // types, not reference or Equals equality.
            if ( (value1 != null) && (value2 != null) )
            {
                // prepare array as value1 if available, else swap the values
                if ( (value1.GetType() != typeof( System.Byte[]) ) && (value2.GetType() == typeof(System.Byte[])) )
                {
                    // After this swap, a byte[] is always in value1 whenever either side is one,
                    // so the array branches below only need to test value2's type.
                    object temp = value1;
                    value1 = value2;
                    value2 = temp;
                }

                // An array paired with another array or an integer is handed to the Compare
                // overloads below, and reverse_array is only used on this path. A value2 of any
                // other type, such as Int16 or a string, drops through the remaining checks and
                // ends at return false.
                if ( value1.GetType() == typeof(System.Byte[]) )
                {
                    byte[] value1_data = (byte[])value1;

                    if (value2.GetType() == typeof(System.Byte[]))
                    {
                        return (Compare(value1_data, (byte[])value2, reverse_array));
                    }

                    if ( value2.GetType() == typeof(System.Byte) )
                    {
                        return (Compare(value1_data, (byte)value2, reverse_array));
                    }

                    if (value2.GetType() == typeof(System.UInt16))
                    {
                        return (Compare(value1_data, (UInt16)value2, reverse_array));
                    }

                    if (value2.GetType() == typeof(System.UInt32))
                    {
                        return (Compare(value1_data, (UInt32)value2, reverse_array));
                    }

                    if (value2.GetType() == typeof(System.Int32))
                    {
                        return (Compare(value1_data, (Int32)value2, reverse_array));
                    }

                    if (value2.GetType() == typeof(System.UInt64))
                    {
                        return (Compare(value1_data, (UInt64)value2, reverse_array));
                    }

                    if (value2.GetType() == typeof(System.Int64))
                    {
                        return (Compare(value1_data, (Int64)value2, reverse_array));
                    }
                }

                // From here both sides are integer primitives, matched by exact GetType equality.
                // A boxed Int16, SByte, enum or floating-point value never matches any branch.
                if ( value1.GetType() == typeof(System.Byte) )
                {
                    byte value1_data = (byte)value1;
                    
                    if ( value2.GetType() == typeof(System.Byte) )
                    {
                        byte value2_data = (byte)value2;
                        // C# widens both operands to a common type before ==, so a byte 5 equals a
                        // boxed Int64 5.
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt16))
                    {
                        UInt16 value2_data = (UInt16)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt32))
                    {
                        UInt32 value2_data = (UInt32)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.Int32))
                    {
                        Int32 value2_data = (Int32)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt64))
                    {
                        UInt64 value2_data = (UInt64)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.Int64))
                    {
                        Int64 value2_data = (Int64)value2;
                        return (value1_data == value2_data);
                    }

                    
                }

                if (value1.GetType() == typeof(System.UInt16))
                {
                    UInt16 value1_data = (UInt16)value1;

                    if (value2.GetType() == typeof(System.Byte))
                    {
                        byte value2_data = (byte)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt16))
                    {
                        UInt16 value2_data = (UInt16)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt32))
                    {
                        UInt32 value2_data = (UInt32)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.Int32))
                    {
                        Int32 value2_data = (Int32)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt64))
                    {
                        UInt64 value2_data = (UInt64)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.Int64))
                    {
                        Int64 value2_data = (Int64)value2;
                        return (value1_data == value2_data);
                    }


                }

                if (value1.GetType() == typeof(System.UInt32))
                {
                    UInt32 value1_data = (UInt32)value1;

                    if (value2.GetType() == typeof(System.Byte))
                    {
                        byte value2_data = (byte)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt16))
                    {
                        UInt16 value2_data = (UInt16)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt32))
                    {
                        UInt32 value2_data = (UInt32)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.Int32))
                    {
                        Int32 value2_data = (Int32)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt64))
                    {
                        UInt64 value2_data = (UInt64)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.Int64))
                    {
                        Int64 value2_data = (Int64)value2;
                        return (value1_data == value2_data);
                    }
                }

                // Int32 and UInt32 are compared after both widen to long, so Int32 -1 does not
                // equal UInt32 4294967295. An Int32 paired with a UInt64 matches none of these
                // branches and returns false.
                if (value1.GetType() == typeof(System.Int32))
                {
                    Int32 value1_data = (Int32)value1;

                    if (value2.GetType() == typeof(System.Byte))
                    {
                        byte value2_data = (byte)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt16))
                    {
                        UInt16 value2_data = (UInt16)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt32))
                    {
                        UInt32 value2_data = (UInt32)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.Int32))
                    {
                        Int32 value2_data = (Int32)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.Int64))
                    {
                        Int64 value2_data = (Int64)value2;
                        return (value1_data == value2_data);
                    }
                }

                // For a UInt64 first value only unsigned second values match, so a UInt64 paired
                // with an Int32 or Int64 returns false even when the numbers are equal.
                if (value1.GetType() == typeof(System.UInt64))
                {
                    UInt64 value1_data = (UInt64)value1;

                    if (value2.GetType() == typeof(System.Byte))
                    {
                        byte value2_data = (byte)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt16))
                    {
                        UInt16 value2_data = (UInt16)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt32))
                    {
                        UInt32 value2_data = (UInt32)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt64))
                    {
                        UInt64 value2_data = (UInt64)value2;
                        return (value1_data == value2_data);
                    }
                }

                // An Int64 paired with a UInt64 matches no branch and returns false.
                if (value1.GetType() == typeof(System.Int64))
                {
                    Int64 value1_data = (Int64)value1;

                    if (value2.GetType() == typeof(System.Byte))
                    {
                        byte value2_data = (byte)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt16))
                    {
                        UInt16 value2_data = (UInt16)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.UInt32))
                    {
                        UInt32 value2_data = (UInt32)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.Int32))
                    {
                        Int32 value2_data = (Int32)value2;
                        return (value1_data == value2_data);
                    }

                    if (value2.GetType() == typeof(System.Int64))
                    {
                        Int64 value2_data = (Int64)value2;
                        return (value1_data == value2_data);
                    }
                }
            }

            // Reached on a null argument, on any unmatched pair of types, and when a byte[] is
            // paired with an unsupported type.
            return false;
        }

        // comapare two byte arrays
        public static bool Compare(byte[] value1, byte[] value2)
        {
            // A null on either side returns false, while two empty arrays return true because the
            // loop never runs.
            if ((value1 != null) && (value2 != null))
            {
                // The longer array is moved into value1 so the loop covers every byte of both; the
                // result is the same whichever order the caller used.
                if (value2.Length > value1.Length)
                {
                    byte[] temp = value1;
                    value1 = value2;
                    value2 = temp;
                }

                // Every position is visited with no early exit, and bytes present only in the
                // longer array must be zero. So {1, 2, 0, 0} equals {1, 2}, but {1, 2, 3} does
                // not.
                bool result = true;
                for (int i = 0; i < value1.Length; i++)
                {
                    if (i >= value2.Length)
                    {
                        // test if unmatched values are zero
                        result &= (value1[i] == 0);
                    }
                    else
                    {
                        // compare
                        result &= (value1[i] == value2[i]);
                    }
                }
                return result;
            }
            return false;
        }

        // compare a byte array with a primitive, with option to reverse the array or not
        public static bool Compare(byte[] value1, byte[] value2, bool reverse_array)
        {
            // Only value1 may be reversed; value2 is compared as given. A null value2 gets past
            // this check and yields false from the two-array Compare.
            if (value1 != null)
            {
                if (reverse_array)
                {
                    // The reversal happens on a clone, so the caller's array keeps its order.
                    value1 = (byte[])value1.Clone();
                    Array.Reverse(value1);
                }
                return Compare(value1, value2);
            }

            return false;
        }

        public static bool Compare(byte[] value1, byte value2, bool reverse_array)
        {
            if (value1 != null)
            {
                if (reverse_array)
                {
                    value1 = (byte[])value1.Clone();
                    Array.Reverse(value1);
                }
                // A single byte becomes a one-element array. Then {7} and {7, 0} equal the byte 7,
                // and so does {0, 7} with reverse_array set.
                byte[] value2_tmp = { value2 };
                return Compare(value1, value2_tmp);
            }

            return false;
        }

        public static bool Compare(byte[] value1, UInt16 value2, bool reverse_array)
        {
            if (value1 != null)
            {
                if (reverse_array)
                {
                    value1 = (byte[])value1.Clone();
                    Array.Reverse(value1);
                }
                // The value is laid out least significant byte first, so 0x1234 becomes {0x34,
                // 0x12}. {0x34, 0x12} matches without reversal, and the big-endian {0x12, 0x34}
                // matches with reverse_array set.
                byte[] value2_tmp = { (byte)((value2) & 0xFF), (byte)((value2>>8) & 0xFF) };
                return Compare(value1, value2_tmp);
            }

            return false;
        }

        public static bool Compare(byte[] value1, UInt32 value2, bool reverse_array)
        {
            if (value1 != null)
            {
                if (reverse_array)
                {
                    value1 = (byte[])value1.Clone();
                    Array.Reverse(value1);
                }
                // Four bytes are laid out, least significant first. With zero padding, the array
                // {0x00, 0x05} with reverse_array set becomes {0x05, 0x00} and equals UInt32 5.
                byte[] value2_tmp = { (byte)((value2) & 0xFF), (byte)((value2 >> 8) & 0xFF), (byte)((value2 >> 16) & 0xFF), (byte)((value2 >> 24) & 0xFF)  };
                return Compare(value1, value2_tmp);
            }

            return false;
        }

        public static bool Compare(byte[] value1, Int32 value2, bool reverse_array)
        {
            if (value1 != null)
            {
                if (reverse_array)
                {
                    value1 = (byte[])value1.Clone();
                    Array.Reverse(value1);
                }
                // Masking byte by byte gives the two's-complement bytes of a negative number, so
                // -1 becomes {0xFF, 0xFF, 0xFF, 0xFF}. It does not equal {0xFF}, whose missing
                // bytes count as zero.
                byte[] value2_tmp = { (byte)((value2) & 0xFF), (byte)((value2 >> 8) & 0xFF), (byte)((value2 >> 16) & 0xFF), (byte)((value2 >> 24) & 0xFF) };
                return Compare(value1, value2_tmp);
            }

            return false;
        }

        public static bool Compare(byte[] value1, UInt64 value2, bool reverse_array)
        {
            if (value1 != null)
            {
                if (reverse_array)
                {
                    value1 = (byte[])value1.Clone();
                    Array.Reverse(value1);
                }
                // Eight bytes are laid out, least significant first. An array shorter than eight
                // still matches when the value's upper bytes are zero.
                byte[] value2_tmp = { (byte)(value2 & 0xFF), (byte)((value2 >> 8) & 0xFF), (byte)((value2 >> 16) & 0xFF), (byte)((value2 >> 24) & 0xFF), (byte)((value2 >> 32) & 0xFF), (byte)((value2 >> 40) & 0xFF), (byte)((value2 >> 48) & 0xFF), (byte)((value2 >> 56) & 0xFF) };
                return Compare(value1, value2_tmp);
            }

            return false;
        }

        public static bool Compare(byte[] value1, Int64 value2, bool reverse_array)
        {
            if (value1 != null)
            {
                if (reverse_array)
                {
                    value1 = (byte[])value1.Clone();
                    Array.Reverse(value1);
                }
                // Works as for UInt64, with negative values giving their two's-complement bytes.
                // So -1 only matches eight 0xFF bytes, or a longer array whose extra bytes are
                // zero.
                byte[] value2_tmp = { (byte)(value2 & 0xFF), (byte)((value2 >> 8) & 0xFF), (byte)((value2 >> 16) & 0xFF), (byte)((value2 >> 24) & 0xFF), (byte)((value2 >> 32) & 0xFF), (byte)((value2 >> 40) & 0xFF), (byte)((value2 >> 48) & 0xFF), (byte)((value2 >> 56) & 0xFF) };
                return Compare(value1, value2_tmp);
            }

            return false;
        }
    }
}
