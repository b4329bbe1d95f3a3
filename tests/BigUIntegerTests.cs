/*
 * Checks cBigUInteger against System.Numerics.BigInteger by converting values both ways through
 * byte arrays, using random values from fixed seeds. It compares the results of arithmetic,
 * comparison, bitwise logic, shifts and modular power. The last test shows that the type has a
 * fixed width: a left shift drops bits past its digits, while an increment adds a digit.
 */
using SupportLibrary.Crypto;
using System;
using System.Linq;
using System.Numerics;
using Xunit;

namespace Tests
{
    public class BigUIntegerTests
    {
        /// <summary>
        /// The appended zero byte keeps BigInteger from reading a set top bit as a sign, so
        /// serialized bytes {0xFF} give 255 rather than -1.
        /// </summary>
        static BigInteger ToBig(cBigUInteger value)
        {
            return new BigInteger(value.Serialize().Concat(new byte[] { 0 }).ToArray());
        }

        static cBigUInteger FromBig(BigInteger value)
        {
            // The false argument reads the bytes lowest first, which is the order ToByteArray
            // writes them in; the power test shows that true reads them highest first.
            return new cBigUInteger(value.ToByteArray(), false);
        }

        static BigInteger RandomBig(Random random, int bytes)
        {
            // The extra last byte is zeroed so the value is never negative and stays below
            // 256^bytes, for example below 2^320 for 40 bytes.
            byte[] data = new byte[bytes + 1];
            random.NextBytes(data);
            data[bytes] = 0;
            return new BigInteger(data);
        }

        [Fact]
        public void ArithmeticShiftsBitLogicAndCompareMatchSystemNumerics()
        {
            Random random = new Random(6);
            for (int round = 0; round < 4; round++)
            {
                BigInteger a = RandomBig(random, 40);
                // b takes 1, 10, 19 and 28 bytes against a's 40, so a stays the larger value and
                // Subtract and IsGreater are tested without going below zero.
                BigInteger b = RandomBig(random, 1 + round * 9);
                cBigUInteger ca = FromBig(a);
                cBigUInteger cb = FromBig(b);

                Assert.Equal(a + b, ToBig(cBigUInteger.Add(ca, cb)));
                Assert.Equal(a - b, ToBig(cBigUInteger.Subtract(ca, cb)));
                Assert.Equal(a * b, ToBig(cBigUInteger.Multiply(ca, cb)));
                Assert.Equal(a / b, ToBig(cBigUInteger.Division(ca, cb)));
                Assert.Equal(a % b, ToBig(cBigUInteger.Modulo(ca, cb)));
                // Math.Sign maps CompareTo to -1, 0 or 1 so it can be compared with Compare's
                // result.
                Assert.Equal(Math.Sign(a.CompareTo(b)), ca.Compare(cb));
                Assert.True(ca.IsGreater(cb));

                cBigUInteger and = new cBigUInteger(ca);
                and.BitAND(cb);
                Assert.Equal(a & b, ToBig(and));
                cBigUInteger or = new cBigUInteger(ca);
                or.BitOR(cb);
                Assert.Equal(a | b, ToBig(or));
                cBigUInteger xor = new cBigUInteger(ca);
                xor.BitXOR(cb);
                Assert.Equal(a ^ b, ToBig(xor));

                cBigUInteger right = new cBigUInteger(ca);
                right.BitRShift(37);
                Assert.Equal(a >> 37, ToBig(right));
                cBigUInteger left = new cBigUInteger(right);
                // With 32-bit digits, as the last test shows, 12 digits give 384 bits. That is
                // room for a's up to 320 bits once shifted back, since BitLShift does not grow the
                // value.
                left.SetNumberOfDigits(12, true);
                left.BitLShift(37);
                Assert.Equal((a >> 37) << 37, ToBig(left));
            }

            // A divisor whose top digit is small, here 1, must not make the estimate of each
            // quotient digit overshoot.
            BigInteger dividend = RandomBig(random, 40);
            // 2^65-1 holds two full digits of 0xFFFFFFFF under a top digit of 1.
            BigInteger divisor = (BigInteger.One << 65) - 1;
            Assert.Equal(dividend / divisor, ToBig(cBigUInteger.Division(FromBig(dividend), FromBig(divisor))));
            Assert.Equal(dividend % divisor, ToBig(cBigUInteger.Modulo(FromBig(dividend), FromBig(divisor))));
        }

        [Fact]
        public void ModularPowerAndBigEndianBytesMatchSystemNumerics()
        {
            Random random = new Random(7);
            BigInteger modulus = RandomBig(random, 64) | 1;
            BigInteger exponent = RandomBig(random, 8);
            BigInteger value = RandomBig(random, 60);

            // ExponationModulo takes the modulus before the exponent, the reverse of
            // BigInteger.ModPow; the OR with 1 makes the modulus odd.
            Assert.Equal(BigInteger.ModPow(value, exponent, modulus), ToBig(cBigUInteger.ExponationModulo(FromBig(value), FromBig(modulus), FromBig(exponent))));
            Assert.Equal(new BigInteger(0x0102030405), ToBig(new cBigUInteger(new byte[] { 1, 2, 3, 4, 5 }, true)));
        }

        [Fact]
        public void ShiftsStayWithinTheSizeAndAddingGrowsIt()
        {
            cBigUInteger value = new cBigUInteger(0x80000000, 1);
            value.BitLShift(1);
            Assert.True(value.IsZero());

            value = new cBigUInteger(0xFFFFFFFF, 1);
            value.Inc();
            Assert.Equal(new BigInteger(0x100000000), ToBig(value));
        }
    }
}
