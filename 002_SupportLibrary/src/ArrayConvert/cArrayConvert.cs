/*
 * Converts between delimited text and byte lists, joins byte, int and double lists into delimited
 * text, and builds integers of 8 to 64 bits from a run of bytes. The byte-assembly methods come in
 * two sets, one for plain bytes and one for nullable bytes. Each of them clamps a negative start
 * offset to zero and reads up to the type's width in bytes. It ORs each byte into place at a shift
 * chosen by the byte order, and treats a byte past the end of the list as zero. No method keeps
 * state, so calls can come in any order.
 */
using System;
using System.Collections.Generic;

namespace SupportLibrary.ArrayConvert
{
    public static class cArrayConvert
    {
        #region -----< functions >-----
        /// <summary>
        /// Splits text on the delimiter and parses each piece as a byte in base 16 or base 10. A
        /// piece that fails to parse is dropped, and the loop goes on. Example with hex true and
        /// delimiter " ": "0x1A 2B 1FF" gives {0x1A, 0x2B}, because 1FF overflows a byte and is
        /// skipped. With reverse_order true the result is {0x2B, 0x1A}. Text must not be null,
        /// since Split is called on it directly.
        /// </summary>
        public static byte[] ToArray(string text, string delimiter, bool hex, bool reverse_order = false)
        {
            // RemoveEmptyEntries means a doubled or trailing delimiter, as in "1,,2,", adds no
            // entry.
            string[] array = text.Split(new string[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
            List<byte> byte_list = new List<byte>();

            if (array != null)
            {
                for (int ii = 0; ii < array.Length; ii++)
                {
                    string item = array[ii];

                    if (!string.IsNullOrEmpty(item) == true)
                    {
                        try
                        {
                            byte value = 0;

                            if (hex == true)
                            {
                                // Prefixes are stripped before the base-16 parse. The plain "X"
                                // removal also strips an uppercase X anywhere in the piece, so
                                // "1X2" parses as 0x12.
                                item = item.Replace("0x", "");
                                item = item.Replace("0X", "");
                                item = item.Replace("X", "");

                                value = Convert.ToByte(item, 16);
                            }
                            else
                            {
                                // In the decimal parse, values above 255 or below 0 throw
                                // OverflowException and non-numbers throw FormatException. Both
                                // are caught below.
                                value = Convert.ToByte(item);
                            }

                            byte_list.Add(value);
                        }
                        catch
                        {
                            // The failed piece is dropped, so the output can be shorter than the
                            // number of pieces.
                            ;
                            ;
                        }
                    }
                }
            }


            // Reversal happens after parsing, so it reorders only the bytes that parsed.
            if (reverse_order == true)
            {
                byte_list.Reverse();
            }

            return byte_list.ToArray();
        }

        /// <summary>
        /// Joins the bytes by formatting each with the given format string and putting the
        /// delimiter between them. Example: {0x0A, 0xFF} with "," and "X2" gives "0A,FF". A null
        /// list returns null and an empty list returns "", so callers can tell the two apart.
        /// </summary>
        public static string ToString(IList<byte> array, string delimiter, string format)
        {
            string return_text = null;

            if (array != null)
            {
                return_text = "";

                foreach (byte item in array)
                {
                    // The delimiter goes in only once some text has been written, so none comes
                    // before the first item. An empty or null delimiter joins the items directly.
                    if (string.IsNullOrEmpty(return_text) == false)
                    {
                        if (string.IsNullOrEmpty(delimiter) == false)
                        {
                            return_text += delimiter;
                        }
                    }

                    return_text += item.ToString(format);
                }
            }

            return return_text;            
        }

        /// <summary>
        /// Same joining rule as the byte overload, for ints. For example {1, -2} with ";" and "D3"
        /// gives "001;-002".
        /// </summary>
        public static string ToString(IList<int> array, string delimiter, string format)
        {
            string return_text = null;

            if (array != null)
            {
                return_text = "";

                foreach (int item in array)
                {
                    if (string.IsNullOrEmpty(return_text) == false)
                    {
                        if (string.IsNullOrEmpty(delimiter) == false)
                        {
                            return_text += delimiter;
                        }
                    }

                    return_text += item.ToString(format);
                }
            }

            return return_text;
        }

        /// <summary>
        /// Same joining rule for doubles. The format, such as "F2", sets the number of decimals,
        /// and formatting follows the current culture. So {1.5, 2} with "F2" gives "1.50" and
        /// "2.00" joined, with that culture's decimal mark.
        /// </summary>
        public static string ToString(IList<double> array, string delimiter, string format)
        {
            string return_text = null;

            if (array != null)
            {
                return_text = "";

                foreach (double item in array)
                {
                    if (string.IsNullOrEmpty(return_text) == false)
                    {
                        if (string.IsNullOrEmpty(delimiter) == false)
                        {
                            return_text += delimiter;
                        }
                    }

                    return_text += item.ToString(format);
                }
            }

            return return_text;
        }
        #endregion

        #region -----< Byte[] to {various} >-----
        /// <summary>
        /// Reads up to eight bytes starting at index_offset, least significant byte first by
        /// default: {01 02 03 04 05 06 07 08} gives 0x0807060504030201. With msb_first the first
        /// byte lands in bits 56-63, and the same input gives 0x0102030405060708. The bounds check
        /// lets a short list be read without an index error: missing positions stay zero. A null
        /// list, or an offset past the end, returns 0.
        /// </summary>
        public static UInt64 ToUInt64(IList<byte> array, int index_offset = 0, bool msb_first = false)
        {
            UInt64 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 8; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (msb_first == true)
                        {
                            // A shift of 56 - ii*8 puts byte 0 highest and byte 7 lowest. The cast
                            // to UInt64 comes before the shift, so bits above 31 are kept.
                            ret_val |= ((UInt64)array[ii + index_offset]) << 56 - ii * 8;
                        }
                        else
                        {
                            ret_val |= ((UInt64)array[ii + index_offset]) << ii * 8;
                        }
                    }
                }
            }

            return ret_val;
        }

        /// <summary>
        /// Four-byte version of the same scheme. Example with {0x12, 0x34} and msb_first: byte 0
        /// shifts by 24 and byte 1 by 16, giving 0x12340000. The same list read least significant
        /// byte first gives 0x00003412.
        /// </summary>
        public static UInt32 ToUInt32(IList<byte> array, int index_offset = 0, bool msb_first = false)
        {
            UInt32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 4; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (msb_first == true)
                        {
                            ret_val |= ((UInt32)array[ii + index_offset]) << 24 - ii * 8;
                        }
                        else
                        {
                            ret_val |= ((UInt32)array[ii + index_offset]) << ii * 8;
                        }
                    }
                }
            }

            return ret_val;
        }

        /// <summary>
        /// Builds the value in 32 bits and keeps the low 16. With msb_first, {0xAB, 0xCD} gives
        /// 0xABCD; least significant byte first gives 0xCDAB.
        /// </summary>
        public static UInt16 ToUInt16(IList<byte> array, int index_offset = 0, bool msb_first = false)
        {
            UInt32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 2; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (msb_first == true)
                        {
                            ret_val |= ((UInt32)array[ii + index_offset]) << 8 - ii * 8;
                        }
                        else
                        {
                            ret_val |= ((UInt32)array[ii + index_offset]) << ii * 8;
                        }
                    }
                }
            }

            return (ushort)(ret_val & 0xffff);
        }

        /// <summary>
        /// Reads one byte at index_offset. Both byte orders shift by zero, so msb_first has no
        /// effect. Returns 0 when the offset is past the end.
        /// </summary>
        public static byte ToUInt8(IList<byte> array, int index_offset = 0, bool msb_first = false)
        {
            UInt32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 1; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (msb_first == true)
                        {
                            ret_val |= ((UInt32)array[ii + index_offset]) << 0 - ii * 8;
                        }
                        else
                        {
                            ret_val |= ((UInt32)array[ii + index_offset]) << ii * 8;
                        }
                    }
                }
            }

            return (byte)(ret_val & 0xff);
        }

        /// <summary>
        /// Signed 64-bit read with the same layout as ToUInt64. Eight bytes of 0xFF give -1 in
        /// either order, and a top byte of 0x80 or more makes the result negative.
        /// </summary>
        public static Int64 ToInt64(IList<byte> array, int index_offset = 0, bool msb_first = false)
        {
            Int64 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 8; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (msb_first == true)
                        {
                            ret_val |= ((Int64)array[ii + index_offset]) << 56 - ii * 8;
                        }
                        else
                        {
                            ret_val |= ((Int64)array[ii + index_offset]) << ii * 8;
                        }
                    }
                }
            }
            
            return ret_val;
        }

        /// <summary>
        /// Signed 32-bit read. Shifting a byte into bits 24-31 sets the sign bit directly, so
        /// {0x00, 0x00, 0x00, 0x80} read least significant byte first gives int.MinValue. {0xFF,
        /// 0xFF} alone gives 65535, because the missing high bytes stay zero.
        /// </summary>
        public static Int32 ToInt32(IList<byte> array, int index_offset = 0, bool msb_first = false)
        {
            Int32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 4; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (msb_first == true)
                        {
                            ret_val |= ((Int32)array[ii + index_offset]) << 24 - ii * 8;
                        }
                        else
                        {
                            ret_val |= ((Int32)array[ii + index_offset]) << ii * 8;
                        }
                    }
                }
            }

            return ret_val;
        }

        /// <summary>
        /// Builds the value in Int32, then casts the low 16 bits to short, which turns bit 15 into
        /// the sign. Example: {0xFF, 0xFE} read least significant byte first gives 0xFEFF, which is
        /// -257.
        /// </summary>
        public static Int16 ToInt16(IList<byte> array, int index_offset = 0, bool msb_first = false)
        {
            Int32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 2; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (msb_first == true)
                        {
                            ret_val |= ((Int32)array[ii + index_offset]) << 8 - ii * 8;
                        }
                        else
                        {
                            ret_val |= ((Int32)array[ii + index_offset]) << ii * 8;
                        }
                    }
                }
            }

            return (short)(ret_val & 0xffff);
        }

        /// <summary>
        /// Reads one byte and reinterprets it as signed: 0xFF gives -1 and 0x7F gives 127.
        /// msb_first has no effect.
        /// </summary>
        public static sbyte ToInt8(IList<byte> array, int index_offset = 0, bool msb_first = false)
        {
            Int32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 1; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (msb_first == true)
                        {
                            ret_val |= ((Int32)array[ii + index_offset]) << 0 - ii * 8;
                        }
                        else
                        {
                            ret_val |= ((Int32)array[ii + index_offset]) << ii * 8;
                        }
                    }
                }
            }

            return (sbyte)(ret_val & 0xff);
        }
        #endregion

        #region -----< Byte?[] to {various} >-----
        /// <summary>
        /// Nullable-byte version of ToUInt64. A null entry counts as zero, just like a position
        /// past the end, so {0x01, null, 0x03} read least significant byte first gives 0x030001.
        /// </summary>
        public static UInt64 ToUInt64(IList<byte?> array, int index_offset = 0, bool msb_first = false)
        {
            UInt64 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 8; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        // Null entries are skipped instead of being read through Value, which
                        // would throw.
                        if (array[ii + index_offset].HasValue == true)
                        {
                            if (msb_first == true)
                            {
                                ret_val |= ((UInt64)array[ii + index_offset].Value) << 56 - ii * 8;
                            }
                            else
                            {
                                ret_val |= ((UInt64)array[ii + index_offset].Value) << ii * 8;
                            }
                        }
                    }
                }
            }

            return ret_val;
        }

        /// <summary>
        /// Four-byte nullable version. Null and missing bytes both stay zero in the result.
        /// </summary>
        public static UInt32 ToUInt32(IList<byte?> array, int index_offset = 0, bool msb_first = false)
        {
            UInt32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 4; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (array[ii + index_offset].HasValue == true)
                        {
                            if (msb_first == true)
                            {
                                ret_val |= ((UInt32)array[ii + index_offset].Value) << 24 - ii * 8;
                            }
                            else
                            {
                                ret_val |= ((UInt32)array[ii + index_offset].Value) << ii * 8;
                            }
                        }
                    }
                }
            }

            return ret_val;
        }

        /// <summary>
        /// Two-byte nullable version. With msb_first, {null, 0x34} gives 0x0034.
        /// </summary>
        public static UInt16 ToUInt16(IList<byte?> array, int index_offset = 0, bool msb_first = false)
        {
            UInt32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 2; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (array[ii + index_offset].HasValue == true)
                        {
                            if (msb_first == true)
                            {
                                ret_val |= ((UInt32)array[ii + index_offset].Value) << 8 - ii * 8;
                            }
                            else
                            {
                                ret_val |= ((UInt32)array[ii + index_offset].Value) << ii * 8;
                            }
                        }
                    }
                }
            }

            return (ushort)(ret_val & 0xffff);
        }

        /// <summary>
        /// One-byte nullable version. A null entry, like a missing one, returns 0.
        /// </summary>
        public static byte ToUInt8(IList<byte?> array, int index_offset = 0, bool msb_first = false)
        {
            UInt32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 1; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (array[ii + index_offset].HasValue == true)
                        {
                            if (msb_first == true)
                            {
                                ret_val |= ((UInt32)array[ii + index_offset].Value) << 0 - ii * 8;
                            }
                            else
                            {
                                ret_val |= ((UInt32)array[ii + index_offset].Value) << ii * 8;
                            }
                        }
                    }
                }
            }

            return (byte)(ret_val & 0xff);
        }

        /// <summary>
        /// Signed 64-bit nullable version. A null in the top position leaves bit 63 clear, so the
        /// result is not negative.
        /// </summary>
        public static Int64 ToInt64(IList<byte?> array, int index_offset = 0, bool msb_first = false)
        {
            Int64 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 8; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (array[ii + index_offset].HasValue == true)
                        {
                            if (msb_first == true)
                            {
                                ret_val |= ((Int64)array[ii + index_offset].Value) << 56 - ii * 8;
                            }
                            else
                            {
                                ret_val |= ((Int64)array[ii + index_offset].Value) << ii * 8;
                            }
                        }
                    }
                }
            }

            return ret_val;
        }

        /// <summary>
        /// Signed 32-bit nullable version. As in the plain overload, a top byte of 0x80 or more
        /// makes the result negative, while a null top byte keeps it non-negative.
        /// </summary>
        public static Int32 ToInt32(IList<byte?> array, int index_offset = 0, bool msb_first = false)
        {
            Int32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 4; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (array[ii + index_offset].HasValue == true)
                        {
                            if (msb_first == true)
                            {
                                ret_val |= ((Int32)array[ii + index_offset].Value) << 24 - ii * 8;
                            }
                            else
                            {
                                ret_val |= ((Int32)array[ii + index_offset].Value) << ii * 8;
                            }
                        }
                    }
                }
            }

            return ret_val;
        }

        /// <summary>
        /// Signed 16-bit nullable version. The low 16 bits are kept and reinterpreted as short.
        /// </summary>
        public static Int16 ToInt16(IList<byte?> array, int index_offset = 0, bool msb_first = false)
        {
            Int32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 2; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (array[ii + index_offset].HasValue == true)
                        {
                            if (msb_first == true)
                            {
                                ret_val |= ((Int32)array[ii + index_offset].Value) << 8 - ii * 8;
                            }
                            else
                            {
                                ret_val |= ((Int32)array[ii + index_offset].Value) << ii * 8;
                            }
                        }
                    }
                }
            }

            return (short)(ret_val & 0xffff);
        }

        /// <summary>
        /// Signed 8-bit nullable version: null gives 0 and 0x80 gives -128.
        /// </summary>
        public static sbyte ToInt8(IList<byte?> array, int index_offset = 0, bool msb_first = false)
        {
            Int32 ret_val = 0;

            if (index_offset < 0)
            {
                index_offset = 0;
            }

            if (array != null)
            {
                for (int ii = 0; ii < 1; ii++)
                {
                    if ((ii + index_offset) < array.Count)
                    {
                        if (array[ii + index_offset].HasValue == true)
                        {
                            if (msb_first == true)
                            {
                                ret_val |= ((Int32)array[ii + index_offset].Value) << 0 - ii * 8;
                            }
                            else
                            {
                                ret_val |= ((Int32)array[ii + index_offset].Value) << ii * 8;
                            }
                        }
                    }
                }
            }

            return (sbyte)(ret_val & 0xff);
        }
        #endregion
    }
}
