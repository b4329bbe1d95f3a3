/*
 * Checks the static helpers cArrayConvert, cNumbers, cSafe, cEnum and cVersion against fixed
 * inputs. The tests share no state. The byte-to-integer checks use System.BitConverter on the same
 * buffer as reference, so they expect the platform's byte order unless an argument asks for
 * big-endian.
 */
using SupportLibrary.ArrayConvert;
using SupportLibrary.Enum;
using SupportLibrary.Numbers;
using SupportLibrary.Safe;
using SupportLibrary.Version;
using System;
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class ConvertTests
    {
        /// <summary>
        /// The values are powers of two, so sums such as 3 or 5 match no single member, which the
        /// lookups below rely on.
        /// </summary>
        enum eColour
        {
            RED = 1,
            GREEN = 2,
            BLUE = 4
        }

        [Fact]
        public void DelimitedTextToBytesAndBackAndIntegersFromByteLists()
        {
            // With the hex flag set, tokens parse with or without a 0x or 0X prefix, and the
            // unparsable zz and the empty token are dropped.
            Assert.Equal(new byte[] { 0x1A, 0x02, 0xFF }, cArrayConvert.ToArray("0x1A,zz,0X02,,FF", ",", true));
            // 300 does not fit a byte and is dropped, and with the fourth argument true the
            // remaining 1, 2, 3 come back reversed.
            Assert.Equal(new byte[] { 3, 2, 1 }, cArrayConvert.ToArray("1 2 300 3", " ", false, true));
            Assert.Equal("01-FF", cArrayConvert.ToString(new byte[] { 1, 255 }, "-", "X2"));
            Assert.Null(cArrayConvert.ToString((IList<byte>)null, ",", "X2"));

            // Nine bytes, so the eight-byte read at offset 1 still ends inside the array.
            byte[] data = { 0x78, 0x56, 0x34, 0x12, 0xF0, 0xDE, 0xBC, 0x9A, 0x11 };
            Assert.Equal(BitConverter.ToUInt64(data, 0), cArrayConvert.ToUInt64(data));
            Assert.Equal(BitConverter.ToInt64(data, 1), cArrayConvert.ToInt64(data, 1));
            Assert.Equal(BitConverter.ToUInt32(data, 2), cArrayConvert.ToUInt32(data, 2));
            Assert.Equal(BitConverter.ToInt32(data, 4), cArrayConvert.ToInt32(data, 4));
            Assert.Equal(BitConverter.ToUInt16(data, 3), cArrayConvert.ToUInt16(data, 3));
            Assert.Equal(BitConverter.ToInt16(data, 6), cArrayConvert.ToInt16(data, 6));
            Assert.Equal((sbyte)data[7], cArrayConvert.ToInt8(data, 7));
            // true reads big-endian: 12 34 56 78 gives 0x12345678.
            Assert.Equal(0x12345678U, cArrayConvert.ToUInt32(new byte[] { 0x12, 0x34, 0x56, 0x78 }, 0, true));
            Assert.Equal(0x0201, cArrayConvert.ToUInt16(new List<byte?> { 1, 2 }));
            Assert.Equal((short)-2, cArrayConvert.ToInt16(new List<byte?> { 0xFE, 0xFF }));
            // Read big-endian, the single byte becomes the most significant one, so the top 16
            // bits are 0x0100.
            Assert.Equal(0x0100UL, cArrayConvert.ToUInt64(new byte[] { 1 }, 0, true) >> 48);
        }

        [Fact]
        public void NumbersClipRoundMidAndCompare()
        {
            Assert.Equal(5, cNumbers.Clip(7, 5, 0));
            // Above the maximum the fourth argument replaces the value (120 gives 0), and below
            // the minimum the fifth does (3 gives 99).
            Assert.Equal(0, cNumbers.Clip(120, 100, 10, 0, 99));
            Assert.Equal(99.0, cNumbers.Clip(3.0, 100.0, 10.0, 0.0, 99.0, false));
            // 3.25 is in range and rounds to one decimal, midpoint away from zero, giving 3.3;
            // Round(2.5) below likewise gives 3.
            Assert.Equal(3.3, cNumbers.Clip(3.25, 5.0, 0.0, 1));
            int? nullable = 12;
            cNumbers.Clip(ref nullable, 10, 0);
            Assert.Equal(10, nullable);
            Assert.Equal(3.0, cNumbers.Round(2.5));
            // -0.4 would round to zero, so this variant returns -1 instead.
            Assert.Equal(-1.0, cNumbers.RoundWithZeroProtection(-0.4));
            Assert.Equal(4.0, cNumbers.Mid(6, 2));
            Assert.Equal(2.0, cNumbers.Min(2, 6));
            Assert.Equal(6.0, cNumbers.Max(2, 6));

            // A longer array still matches when its extra byte is zero.
            Assert.True(cNumbers.Compare(new byte[] { 1, 2 }, new byte[] { 1, 2, 0 }));
            Assert.False(cNumbers.Compare(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
            Assert.True(cNumbers.Compare(new byte[] { 0x12, 0x34 }, (ushort)0x1234, true));
            Assert.True(cNumbers.Compare(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, -1, false));
            Assert.True(cNumbers.Compare(new byte[] { 0x78, 0x56, 0x34, 0x12 }, 0x12345678U, false));
            Assert.True(cNumbers.CompareObject(new byte[] { 5 }, (byte)5, false));
            Assert.False(cNumbers.Compare(null, new byte[0]));
        }

        [Fact]
        public void SafeCastConvertAndReplace()
        {
            long as_long = 0;
            Assert.True(cSafe.CastTo<long>(5, ref as_long, false));
            Assert.Equal(5L, as_long);
            as_long = 9;
            // With the third argument true the boxed int is not taken as a long, so the call
            // returns false and the target keeps 9.
            Assert.False(cSafe.CastTo<long>(5, ref as_long, true));
            Assert.Equal(9L, as_long);

            byte as_byte = 7;
            Assert.False(cSafe.ConvertTo<byte>(512, ref as_byte));
            Assert.Equal(7, as_byte);
            int as_int = 0;
            Assert.True(cSafe.ConvertTo<int>("42", ref as_int));
            Assert.Equal(42, as_int);
            Assert.False(cSafe.ConvertTo<int>(null, ref as_int));

            int? basis = 3;
            // The result tells whether basis changed; with the last argument true a null is
            // refused, and with false it is written.
            Assert.True(cSafe.ReplaceWith(ref basis, 4, true));
            Assert.Equal(4, basis);
            Assert.False(cSafe.ReplaceWith(ref basis, 4, true));
            Assert.False(cSafe.ReplaceWith(ref basis, null, true));
            Assert.Equal(4, basis);
            Assert.True(cSafe.ReplaceWith(ref basis, null, false));
            Assert.Null(basis);
            bool? flag = true;
            Assert.False(cSafe.ReplaceWith(ref flag, null, true));
            Assert.True(cSafe.ReplaceWith(ref flag, false, true));
            Assert.Equal(false, flag);
        }

        [Fact]
        public void EnumValuesNamesAndMembership()
        {
            Assert.Equal(4, cEnum.GetValue(eColour.BLUE));
            Assert.Equal(eColour.GREEN, cEnum.GetEnum<eColour>(2));
            // 3 is RED plus GREEN but no declared member, so the fallback RED is returned, and the
            // overload without a fallback gives null.
            Assert.Equal(eColour.RED, cEnum.GetEnum<eColour>(3, eColour.RED));
            Assert.Null(cEnum.GetEnum(typeof(eColour), 3));
            Assert.True(cEnum.IsFromEnum<eColour>(4));
            Assert.False(cEnum.IsFromEnum<eColour>(5));
            Assert.Equal(3, cEnum.GetCountOfEnum<eColour>());
            // true ignores case; with false, blue matches nothing and the fallback comes back.
            Assert.Equal(eColour.BLUE, cEnum.GetEnum<eColour>("blue", true));
            Assert.Equal(eColour.GREEN, cEnum.GetEnum<eColour>("blue", false, eColour.GREEN));
            Assert.False(cEnum.IsFromEnum<eColour>("Blue", false));
            eColour found = eColour.RED;
            Assert.True(cEnum.IsFromEnum<eColour>("GREEN", false, ref found));
            Assert.Equal(eColour.GREEN, found);
        }

        [Fact]
        public void VersionsCompareAndGiveTheirValue()
        {
            // Parts compare as numbers, so 10 beats 9 even though the text 1.10 sorts before 1.9.
            Assert.True(cVersion.IsGreater("1.10.0.0", "1.9.0.0"));
            Assert.True(cVersion.IsLess("1.2.3.4", "1.2.3.5"));
            Assert.True(cVersion.IsEqual("2.0.0.1", "2.0.0.1"));
            Assert.False(cVersion.IsEqual("x", "x"));
            // The test expects 1234 from all four parts, 12 from the first two, and 0 for
            // unparsable text.
            Assert.Equal(1234, cVersion.GetVersionValue("1.2.3.4"));
            Assert.Equal(12, cVersion.GetVersionValue("1.2.3.4", 2));
            Assert.Equal(0, cVersion.GetVersionValue("not a version"));
        }
    }
}
