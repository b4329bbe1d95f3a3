/*
 * Implements unsigned multi-precision integers as up to 128 32-bit digits, least significant
 * first, in a fixed array, with a logical digit count that each operation grows, keeps or trims
 * according to its autosize argument. Instance methods change the value in place; the static Add,
 * Subtract, Multiply, Division, Modulo and ExponationModulo copy their first operand and call
 * them. Multiplication accumulates 64-bit partial products through AddLShiftedTwoDigits. Division
 * estimates each quotient digit and corrects it with ShortMultiply, Compare and Subtract. Public
 * static flags pick alternative algorithms and carry handling for all instances at once. Add, Inc
 * and SimpleMultiply set a sticky out-of-range flag instead of throwing when a result outgrows the
 * array.
 */
using System;
using System.Collections.Generic;

namespace SupportLibrary.Crypto
{
    public class cBigUInteger
    {
        public static bool USE_P3_SINGLE_MULTIPLY = true;
        /// <summary>
        /// Process-wide switch read by Add, AddLShifted, AddLShiftedTwoDigits, Inc, Subtract and
        /// Dec. True widens each digit to 64 bits and reads the carry or borrow from the wide
        /// result. False stays in 32 bits and infers it from whether the wrapped result moved below
        /// or above the original digit.
        /// </summary>
        public static bool USE_ALWAYS_BIGGER_VARIABLES = false;
        /// <summary>
        /// Process-wide switch: when true, Division and Modulo hand off to
        /// KnuthDivisionOrModuloCalculation after their quick checks; when false they use the
        /// shift-and-subtract loop in Division and the divide-multiply-subtract in Modulo.
        /// </summary>
        public static bool USE_KNUTH_DEVISION = true;
        /// <summary>
        /// Process-wide switch: when true, Multiply splits operands whose larger used-digit count,
        /// rounded up to even, is at least four into halves and recurses; otherwise it always calls
        /// SimpleMultiply.
        /// </summary>
        public static bool USE_KARAZUBA_MULTIPLY = false;



        public const int DIGIT_SIZE_IN_BITS = 32;
        public const int DIGIT_SIZE_IN_BYTES = 4;
        public const UInt32 DIGIT_MAX_VALUE = 0xFFFFFFFF;
        /// <summary>
        /// Keeps the low 32 bits of a 64-bit intermediate; a wide sum above it means a carry of one
        /// into the next digit.
        /// </summary>
        private const UInt64 DIGIT_ULONG_MASK = 0xFFFFFFFF;

        /// <summary>
        /// SetNumberOfDigits clamps every count into MIN_DIGITS..MAX_DIGITS, so a value always has
        /// at least one digit and at most 128 digits, which is 4096 bits.
        /// </summary>
        private const int MIN_DIGITS = 1;
        private const int MAX_DIGITS = 128;

        /// <summary>
        /// Sticky flag set when an autosized carry in Add, AddLShifted, AddLShiftedTwoDigits or Inc
        /// would need a digit past MAX_DIGITS, and by SimpleMultiply when the operands' digit
        /// counts sum past it; only Init clears it, and Set does not copy it.
        /// </summary>
        private bool m_out_of_range = false;

        /// <summary>
        /// Index 0 holds bits 0 to 31; entries at or above m_num_digits are outside the value and
        /// may keep stale data from an earlier, larger value.
        /// </summary>
        private UInt32[] m_digits = new UInt32[MAX_DIGITS];
        /// <summary>
        /// Logical length of the value; it can include leading zero digits until TrimSize removes
        /// them.
        /// </summary>
        private int m_num_digits = MIN_DIGITS;

        /// <summary>
        /// Byte cursors for DeserializeBlockWise and SerializeBlockWise, counted from the least
        /// significant byte and cleared together by ResetBlockWiseSerialization.
        /// </summary>
        private int m_num_deserialized_bytes = 0;
        private int m_num_serialized_bytes = 0;

        /// <summary>
        /// Gives zero in one digit, since the freshly allocated digit array is all zeros.
        /// </summary>
        private cBigUInteger()
        {
            this.Init();
        }

        /// <summary>
        /// Resets the count, the out-of-range flag and the block cursors but not the digits; every
        /// caller is a constructor, which then sets the value or works on a fresh zero array.
        /// </summary>
        private void Init()
        {
            this.m_num_digits = MIN_DIGITS;
            this.m_out_of_range = false;

            this.ResetBlockWiseSerialization();
        }


        /// <summary>
        /// Copy constructor: takes the digit count and digits of number, or zero when number is
        /// null; the out-of-range flag and block cursors start fresh rather than being copied.
        /// </summary>
        public cBigUInteger(cBigUInteger number)
        {
            this.Init(number);
        }
        private void Init(cBigUInteger number)
        {
            this.Init();

            if (number != null)
            {
                this.Set(number);
            }
            else
            {
                this.Set(0);
            }
        }

        /// <summary>
        /// Creates number padded with zero digits up to number_of_digits, clamped to 1..128; (1, 4)
        /// gives 1 held in four digits and (0, 0) gives zero in one digit.
        /// </summary>
        public cBigUInteger(UInt32 number, int number_of_digits)
        {
            this.Init(number, number_of_digits);
        }
        private void Init(UInt32 number, int number_of_digits)
        {
            this.Init();

            this.Set(number);

            this.SetNumberOfDigits(number_of_digits, true);
        }

        /// <summary>
        /// Builds the value through Deserialize, so reverse_order true reads the array most
        /// significant byte first.
        /// </summary>
        public cBigUInteger(byte[] data, bool reverse_order)
        {
            this.Init(data, reverse_order);
        }
        private void Init(byte[] data, bool reverse_order)
        {
            this.Init();

            this.Deserialize(data, reverse_order);
        }

        /// <summary>
        /// Writes four bytes per digit, least significant byte first, including leading zero
        /// digits, so a two-digit value always gives eight bytes. With add_0x00_when_msb_is_1, a
        /// zero byte is appended when the top bit of the top digit is set, so a signed
        /// little-endian reader still sees a positive number: 0x80000000 in one digit becomes 00 00
        /// 00 80 00.
        /// </summary>
        public byte[] Serialize(bool add_0x00_when_msb_is_1 = false)
        {
            int length = this.m_num_digits * DIGIT_SIZE_IN_BYTES;

            if (this.m_num_digits > 0)
            {
                if (add_0x00_when_msb_is_1)
                {
                    if ((this.m_digits[this.m_num_digits - 1] & 0x80000000) != 0)
                    {
                        length++;
                    }
                }
            }

            byte[] data = new byte[length];


            if (length > 0)
            {
                if (add_0x00_when_msb_is_1)
                {
                    data[length - 1] = 0;
                }
            }


            for (int i = 0; i < this.m_num_digits; i++)
            {
                for (int j = 0; j < DIGIT_SIZE_IN_BYTES; j++)
                {
                    int k = (i * DIGIT_SIZE_IN_BYTES) + j;
                    // Byte j of digit i goes to index 4i+j, so digit 0x04030201 is written as 01
                    // 02 03 04.
                    data[k] = (byte)((this.m_digits[i] >> (j * 8)) & 0xff);
                }
            }

            return data;
        }

        /// <summary>
        /// Replaces the value with data, four bytes per digit, read least significant first or,
        /// with reverse_order, most significant first. Null or empty data gives zero in one digit.
        /// Input longer than 512 bytes keeps only the 512 least significant bytes and returns
        /// false; otherwise the result is true.
        /// </summary>
        public bool Deserialize(byte[] data, bool reverse_order)
        {
            int length = 0;

            if (data != null)
            {
                length = data.Length;
            }

            // The digit count is the byte count rounded up to whole digits and then clamped: five
            // bytes give two digits, zero bytes give one.
            this.SetNumberOfDigits(cBigUInteger.GetNumberOfDigitsFromBytes(data), false);

            for (int i = 0; i < this.m_num_digits; i++)
            {
                this.m_digits[i] = 0;
                if (data != null)
                {
                    for (int j = 0; j < DIGIT_SIZE_IN_BYTES; j++)
                    {
                        int k = (i * DIGIT_SIZE_IN_BYTES) + j;

                        // Mirroring the index reads from the end: bytes 01 02 03 04 05 give digit
                        // 0 from indices 4..1, 0x02030405, and digit 1 from index 0, 0x01. Indices
                        // outside the array contribute nothing.
                        if (reverse_order)
                        {
                            k = length - 1 - k;
                        }

                        if ((k >= 0) && (k < length))
                        {
                            this.m_digits[i] |= (UInt32)(data[k] << (j * 8));
                        }
                    }
                }
            }

            return (length <= (MAX_DIGITS * DIGIT_SIZE_IN_BYTES));
        }

        /// <summary>
        /// Rewinds both cursors, so the next SerializeBlockWise starts at byte 0 again and the next
        /// DeserializeBlockWise writes from digit 0.
        /// </summary>
        public void ResetBlockWiseSerialization()
        {
            this.m_num_deserialized_bytes = 0;
            this.m_num_serialized_bytes = 0;
        }

        /// <summary>
        /// Returns the next at most max_block_size bytes, least significant first, and advances the
        /// serialize cursor by that many. On a two-digit value, blocks of three come back as 3, 3
        /// and 2 bytes, then as empty arrays until ResetBlockWiseSerialization. A block size of
        /// zero or less returns an empty array and leaves the cursor alone.
        /// </summary>
        public byte[] SerializeBlockWise(int max_block_size)
        {
            List<byte> serialized_data = new List<byte>();

            if (max_block_size <= 0)
            {
                return serialized_data.ToArray();
            }

            // Remaining bytes are measured against the current digit count, so a count that shrank
            // below the cursor between calls gives a negative length, clamped to zero.
            int length = (this.m_num_digits * DIGIT_SIZE_IN_BYTES) - m_num_serialized_bytes;

            if (length < 0)
            {
                length = 0;
            }
            if (length > max_block_size)
            {
                length = max_block_size;
            }

            for (int i = 0; i < length; i++)
            {
                // The cursor selects digit j/4 and byte j%4 within it; cursor 5 reads byte 1 of
                // digit 1.
                int j = this.m_num_serialized_bytes;
                int k = j / DIGIT_SIZE_IN_BYTES;
                int l = j % DIGIT_SIZE_IN_BYTES;

                serialized_data.Add((byte)((this.m_digits[k] >> (l * 8)) & 0xff));

                this.m_num_serialized_bytes++;
            }

            return serialized_data.ToArray();
        }
        /// <summary>
        /// Appends data_block at the deserialize cursor, least significant byte first, so
        /// successive calls rebuild what SerializeBlockWise produced. Null or empty blocks return
        /// false. Once 512 bytes have been taken it stops and returns true only if that byte ended
        /// the block, so bytes beyond the cap make it return false.
        /// </summary>
        public bool DeserializeBlockWise(byte[] data_block)
        {
            if (data_block == null)
            {
                return false;
            }
            if (data_block.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < data_block.Length; i++)
            {
                int j = this.m_num_deserialized_bytes;
                int k = j / DIGIT_SIZE_IN_BYTES;
                int l = j % DIGIT_SIZE_IN_BYTES;

                // Each new digit is cleared before its first byte is ORed in, because the array
                // may hold stale data. Digit 0 already lies inside the count, and each later digit
                // raises m_num_digits by one, so the count matches the bytes received only if the
                // value had one digit when the cursor was zero.
                if (l == 0)
                {
                    this.m_digits[k] = 0;
                    if (k >= 1)
                    {
                        this.m_num_digits++;
                    }
                }

                this.m_digits[k] |= (UInt32)(data_block[i] << (l * 8));

                this.m_num_deserialized_bytes++;
                if (this.m_num_deserialized_bytes >= (MAX_DIGITS * DIGIT_SIZE_IN_BYTES))
                {
                    return (i == (data_block.Length - 1));
                }
            }

            return true;
        }


        /// <summary>
        /// Changes only the logical length, clamped to 1..128. Growing with zero_init clears the
        /// new top digits, so the value is unchanged; growing without it exposes whatever the array
        /// held there, which callers then overwrite. Shrinking drops top digits: 0x1_00000005 cut
        /// to one digit becomes 5.
        /// </summary>
        public void SetNumberOfDigits(int new_number_of_digits, bool zero_init)
        {
            if (new_number_of_digits < MIN_DIGITS)
            {
                new_number_of_digits = MIN_DIGITS;
            }

            if (new_number_of_digits > MAX_DIGITS)
            {
                new_number_of_digits = MAX_DIGITS;
            }

            if (new_number_of_digits > this.m_num_digits)
            {
                if (zero_init)
                {
                    for (int i = this.m_num_digits; i < new_number_of_digits; i++)
                    {
                        this.m_digits[i] = 0;
                    }
                }
                this.m_num_digits = new_number_of_digits;
            }
            else if (new_number_of_digits < this.m_num_digits)
            {
                this.m_num_digits = new_number_of_digits;
            }
        }

        /// <summary>
        /// Removes leading zero digits down to a minimum of one, so the value is unchanged and zero
        /// ends as a single digit.
        /// </summary>
        public void TrimSize()
        {
            while (this.m_num_digits > MIN_DIGITS)
            {
                if (this.m_digits[this.m_num_digits - 1] != 0)
                {
                    break;
                }
                this.m_num_digits--;
            }
        }

        /// <summary>
        /// Counts digits up to the highest nonzero one without changing the count: [5, 0, 0] gives
        /// 1, and zero also gives 1, matching MIN_DIGITS.
        /// </summary>
        public int GetNumberOfUsedDigits()
        {
            for (int i = this.m_num_digits - 1; i >= 0; i--)
            {
                if (this.m_digits[i] != 0)
                {
                    return (i + 1);
                }
            }
            return MIN_DIGITS;
        }

        public int GetNumberOfDigits()
        {
            return this.m_num_digits;
        }

        public bool IsOutOfRange()
        {
            return this.m_out_of_range;
        }

        /// <summary>
        /// Copies a's digits. With autosize the count becomes a's count; without it the count stays
        /// and a is truncated or zero-padded, so [1, 2] copied into a one-digit value gives 1. A
        /// null a leaves the value unchanged.
        /// </summary>
        public void Set(cBigUInteger a, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }

            if (autosize)
            {
                this.m_num_digits = a.m_num_digits;
            }

            for (int i = 0; i < this.m_num_digits; i++)
            {
                if (i < a.m_num_digits)
                {
                    this.m_digits[i] = a.m_digits[i];
                }
                else
                {
                    this.m_digits[i] = 0;
                }
            }
        }

        /// <summary>
        /// Stores a in digit 0; without autosize the current count is kept and every higher digit
        /// is cleared.
        /// </summary>
        public void Set(UInt32 a, bool autosize = true)
        {
            if (autosize)
            {
                this.m_num_digits = 1;
            }

            this.m_digits[0] = a;

            for (int i = 1; i < this.m_num_digits; i++)
            {
                this.m_digits[i] = 0;
            }
        }

        /// <summary>
        /// Rotates by one digit toward the top: the top digit is passed as fill value for index 0,
        /// so [d0, d1, d2] becomes [d2, d0, d1].
        /// </summary>
        public void OneDigitLRoundShift()
        {
            this.DigitLShift(1, this.m_digits[this.m_num_digits - 1]);
        }

        /// <summary>
        /// Moves each digit ndigit_shift places up within the fixed count, dropping digits pushed
        /// past the top and filling vacated low digits with fill_value. Walking from the top down
        /// reads each source digit before it is overwritten. A shift of at least the count fills
        /// every digit.
        /// </summary>
        public void DigitLShift(int ndigit_shift, UInt32 fill_value = 0)
        {
            if (ndigit_shift <= 0)
            {
                return;
            }

            if (ndigit_shift > this.m_num_digits)
            {
                ndigit_shift = this.m_num_digits;
            }

            for (int i = this.m_num_digits - 1; i >= 0; i--)
            {
                int j = i - ndigit_shift;

                if (j >= 0)
                {
                    this.m_digits[i] = this.m_digits[j];
                }
                else
                {
                    this.m_digits[i] = fill_value;
                }
            }
        }

        /// <summary>
        /// Multiplies by 2^nbit_shift modulo 2^(32*count): whole digits move first through
        /// DigitLShift, then the leftover bits are carried between neighbouring digits from the top
        /// down. The count never grows, so bits shifted past the top are lost.
        /// </summary>
        public void BitLShift(int nbit_shift)
        {
            if (nbit_shift <= 0)
            {
                return;
            }

            if (nbit_shift > (this.m_num_digits * DIGIT_SIZE_IN_BITS))
            {
                nbit_shift = (this.m_num_digits * DIGIT_SIZE_IN_BITS);
            }

            int ndigit_shift = nbit_shift / DIGIT_SIZE_IN_BITS;

            if (ndigit_shift > 0)
            {
                this.DigitLShift(ndigit_shift);
                nbit_shift = nbit_shift - (ndigit_shift * DIGIT_SIZE_IN_BITS);
            }

            // Only 1..31 bits reach this loop, keeping the complementary shift below 32; C# masks
            // a 32-bit shift count to five bits, so x >> 32 would return x rather than zero.
            if (nbit_shift > 0)
            {
                for (int i = this.m_num_digits - 1; i > 0; i--)
                {
                    this.m_digits[i] = (this.m_digits[i] << nbit_shift) | (this.m_digits[i - 1] >> (DIGIT_SIZE_IN_BITS - nbit_shift));
                }

                this.m_digits[0] = (this.m_digits[0] << nbit_shift);
            }
        }

        /// <summary>
        /// Rotates by one digit toward the bottom: digit 0 becomes the fill value at the top, so
        /// [d0, d1, d2] becomes [d1, d2, d0].
        /// </summary>
        public void OneDigitRRoundShift()
        {
            this.DigitRShift(1, this.m_digits[0]);
        }

        /// <summary>
        /// Moves each digit ndigit_shift places toward index 0 within the fixed count, dropping the
        /// lowest digits and filling the vacated top with fill_value; walking upward reads each
        /// source digit before overwriting it.
        /// </summary>
        public void DigitRShift(int ndigit_shift, UInt32 fill_value = 0)
        {
            if (ndigit_shift <= 0)
            {
                return;
            }
            if (ndigit_shift > this.m_num_digits)
            {
                ndigit_shift = this.m_num_digits;
            }

            for (int i = 0; i < this.m_num_digits; i++)
            {
                int j = i + ndigit_shift;

                if (j < this.m_num_digits)
                {
                    this.m_digits[i] = this.m_digits[j];
                }
                else
                {
                    this.m_digits[i] = fill_value;
                }
            }
        }

        /// <summary>
        /// Divides by 2^nbit_shift rounding down and keeps the digit count: whole digits through
        /// DigitRShift, then 1..31 bits pulled down from each next-higher digit, bottom up, with
        /// the same shift-below-32 reason as in BitLShift.
        /// </summary>
        public void BitRShift(int nbit_shift)
        {
            if (nbit_shift <= 0)
            {
                return;
            }

            if (nbit_shift > (this.m_num_digits * DIGIT_SIZE_IN_BITS))
            {
                nbit_shift = (this.m_num_digits * DIGIT_SIZE_IN_BITS);
            }

            int ndigit_shift = nbit_shift / DIGIT_SIZE_IN_BITS;

            if (ndigit_shift > 0)
            {
                this.DigitRShift(ndigit_shift);
                nbit_shift = nbit_shift - (ndigit_shift * DIGIT_SIZE_IN_BITS);
            }

            if (nbit_shift > 0)
            {
                for (int i = 0; i < this.m_num_digits - 1; i++)
                {
                    this.m_digits[i] = (this.m_digits[i] >> nbit_shift) | (this.m_digits[i + 1] << (DIGIT_SIZE_IN_BITS - nbit_shift));
                }

                this.m_digits[this.m_num_digits - 1] = (this.m_digits[this.m_num_digits - 1] >> nbit_shift);
            }
        }

        /// <summary>
        /// ORs a in digit by digit. With autosize the value first grows to a's count with zeros;
        /// without it a's digits above this count are ignored. GetADigit reads a's missing high
        /// digits as zero.
        /// </summary>
        public void BitOR(cBigUInteger a, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }

            if (autosize)
            {
                if (this.m_num_digits < a.m_num_digits)
                {
                    this.SetNumberOfDigits(a.m_num_digits, true);
                }
            }

            for (int i = 0; i < this.m_num_digits; i++)
            {
                this.m_digits[i] = this.m_digits[i] | a.GetADigit(i);
            }
        }

        /// <summary>
        /// ANDs a in; a's missing high digits read as zero, so digits of this above a's count are
        /// cleared: a three-digit value AND a one-digit value keeps only digit 0.
        /// </summary>
        public void BitAND(cBigUInteger a, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }

            if (autosize)
            {
                if (this.m_num_digits < a.m_num_digits)
                {
                    this.SetNumberOfDigits(a.m_num_digits, true);
                }
            }

            for (int i = 0; i < this.m_num_digits; i++)
            {
                this.m_digits[i] = this.m_digits[i] & a.GetADigit(i);
            }
        }

        /// <summary>
        /// XORs a in with the same sizing as BitOR; a's missing high digits read as zero and leave
        /// those digits of this unchanged.
        /// </summary>
        public void BitXOR(cBigUInteger a, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }

            if (autosize)
            {
                if (this.m_num_digits < a.m_num_digits)
                {
                    this.SetNumberOfDigits(a.m_num_digits, true);
                }
            }

            for (int i = 0; i < this.m_num_digits; i++)
            {
                this.m_digits[i] = this.m_digits[i] ^ a.GetADigit(i);
            }
        }

        /// <summary>
        /// Complements bits within the current count only, so the result depends on the count: 1 in
        /// one digit becomes 0xFFFFFFFE, in two digits 0xFFFFFFFF_FFFFFFFE.
        /// </summary>
        public void BitNEGATE()
        {
            for (int i = 0; i < this.m_num_digits; i++)
            {
                this.m_digits[i] = ~this.m_digits[i];
            }
        }

        /// <summary>
        /// Adds a with carry from digit 0 upward, growing to a's count first under autosize. A
        /// final carry becomes a new top digit 1 if the count is below MAX_DIGITS, else it sets the
        /// out-of-range flag; without autosize it is dropped and the sum wraps modulo 2^(32*count).
        /// The count is never trimmed.
        /// </summary>
        public void Add(cBigUInteger a, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }

            bool flag_overflow = false;

            if (autosize)
            {
                if (this.m_num_digits < a.m_num_digits)
                {
                    this.SetNumberOfDigits(a.m_num_digits, true);
                }
            }

            if (USE_ALWAYS_BIGGER_VARIABLES)
            {
                UInt64 v1_carry = 0;
                for (int i = 0; i < this.m_num_digits; i++)
                {
                    UInt64 v1;
                    v1 = ((UInt64)(this.m_digits[i])) + ((UInt64)(a.GetADigit(i))) + v1_carry;
                    if (v1 <= DIGIT_ULONG_MASK)
                    {
                        v1_carry = 0;
                    }
                    else
                    {
                        v1_carry = 1;
                    }
                    this.m_digits[i] = (UInt32)(v1 & DIGIT_ULONG_MASK);
                }
                flag_overflow = (v1_carry != 0);
            }
            else
            {
                UInt32 v1_carry = 0;
                for (int i = 0; i < this.m_num_digits; i++)
                {
                    UInt32 v1;
                    v1 = this.m_digits[i] + a.GetADigit(i) + v1_carry;
                    // With no carry in, the sum wrapped exactly when it fell below the original
                    // digit (0xFFFFFFFF + 1 = 0). With a carry in it wrapped unless it rose,
                    // because adding 0xFFFFFFFF plus the carry returns the same digit and the
                    // carry must stay.
                    if (v1_carry == 0)
                    {
                        if (v1 < this.m_digits[i])
                        {
                            v1_carry = 1;
                        }
                    }
                    else
                    {
                        if (v1 > this.m_digits[i])
                        {
                            v1_carry = 0;
                        }
                    }

                    this.m_digits[i] = v1;
                }
                flag_overflow = (v1_carry != 0);
            }

            if (autosize)
            {
                if (flag_overflow)
                {
                    if (this.m_num_digits < MAX_DIGITS)
                    {
                        this.m_digits[this.m_num_digits] = 1;
                        this.m_num_digits++;
                    }
                    else
                    {
                        this.m_out_of_range = true;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a times 2^(32*ndigit_shift): a's digit k is added at digit k+ndigit_shift and
        /// digits below the shift are untouched. Carry and overflow follow Add, and with autosize
        /// leading zeros are trimmed at the end. Multiply uses it to place the high and cross
        /// products of the split multiplication.
        /// </summary>
        private void AddLShifted(cBigUInteger a, int ndigit_shift, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }
            if (ndigit_shift < 0)
            {
                return;
            }

            bool flag_overflow = false;

            if (autosize)
            {
                if (this.m_num_digits < (a.m_num_digits + ndigit_shift))
                {
                    this.SetNumberOfDigits(a.m_num_digits + ndigit_shift, true);
                }
            }

            if (USE_ALWAYS_BIGGER_VARIABLES)
            {
                UInt64 v1_carry = 0;
                for (int i = ndigit_shift; i < this.m_num_digits; i++)
                {
                    UInt64 v1;
                    v1 = ((UInt64)(this.m_digits[i])) + ((UInt64)(a.GetADigit(i - ndigit_shift))) + v1_carry;
                    if (v1 <= DIGIT_ULONG_MASK)
                    {
                        v1_carry = 0;
                    }
                    else
                    {
                        v1_carry = 1;
                    }
                    this.m_digits[i] = (UInt32)(v1 & DIGIT_ULONG_MASK);
                }
                flag_overflow = (v1_carry != 0);
            }
            else
            {
                UInt32 v1_carry = 0;
                for (int i = ndigit_shift; i < this.m_num_digits; i++)
                {
                    UInt32 v1;
                    v1 = this.m_digits[i] + a.GetADigit(i - ndigit_shift) + v1_carry;
                    if (v1_carry == 0)
                    {
                        if (v1 < this.m_digits[i])
                        {
                            v1_carry = 1;
                        }
                    }
                    else
                    {
                        if (v1 > this.m_digits[i])
                        {
                            v1_carry = 0;
                        }
                    }

                    this.m_digits[i] = v1;
                }
                flag_overflow = (v1_carry != 0);
            }

            if (autosize)
            {
                if (flag_overflow)
                {
                    if (this.m_num_digits < MAX_DIGITS)
                    {
                        this.m_digits[this.m_num_digits] = 1;
                        this.m_num_digits++;
                    }
                    else
                    {
                        this.m_out_of_range = true;
                    }
                }

                this.TrimSize();
            }
        }

        /// <summary>
        /// Adds a 64-bit value at digit offset ndigit_shift: the low half there, the high half one
        /// digit up, then a carry rippling upward only while nonzero; writes at MAX_DIGITS and
        /// beyond are skipped. 0x1_FFFFFFFF added at offset 0 to [1, 0] gives [0, 2]. With autosize
        /// the value grows to cover both halves and is trimmed afterwards, which lets
        /// SimpleMultiply and ShortMultiply start from a one-digit accumulator.
        /// </summary>
        private void AddLShiftedTwoDigits(UInt64 a, int ndigit_shift, bool autosize = true)
        {
            if (ndigit_shift < 0)
            {
                return;
            }

            bool flag_overflow = false;

            if (autosize)
            {
                if (this.m_num_digits < (2 + ndigit_shift))
                {
                    this.SetNumberOfDigits(2 + ndigit_shift, true);
                }
            }

            if (USE_ALWAYS_BIGGER_VARIABLES)
            {
                UInt64 v1_carry = 0;
                UInt64 v1;

                if (ndigit_shift < MAX_DIGITS)
                {
                    v1 = ((UInt64)(this.m_digits[ndigit_shift])) + (a & DIGIT_ULONG_MASK) + v1_carry;
                    if (v1 <= DIGIT_ULONG_MASK)
                    {
                        v1_carry = 0;
                    }
                    else
                    {
                        v1_carry = 1;
                    }
                    this.m_digits[ndigit_shift] = (UInt32)(v1 & DIGIT_ULONG_MASK);
                }

                ndigit_shift++;

                if (ndigit_shift < MAX_DIGITS)
                {
                    v1 = ((UInt64)(this.m_digits[ndigit_shift])) + ((a >> DIGIT_SIZE_IN_BITS) & DIGIT_ULONG_MASK) + v1_carry;
                    if (v1 <= DIGIT_ULONG_MASK)
                    {
                        v1_carry = 0;
                    }
                    else
                    {
                        v1_carry = 1;
                    }
                    this.m_digits[ndigit_shift] = (UInt32)(v1 & DIGIT_ULONG_MASK);
                }

                ndigit_shift++;

                // The ripple stops once the carry clears, so each call touches two digits plus any
                // run of carries.
                for (int i = ndigit_shift; i < this.m_num_digits && v1_carry != 0; i++)
                {
                    v1 = ((UInt64)(this.m_digits[i])) + v1_carry;
                    if (v1 <= DIGIT_ULONG_MASK)
                    {
                        v1_carry = 0;
                    }
                    else
                    {
                        v1_carry = 1;
                    }
                    this.m_digits[i] = (UInt32)(v1 & DIGIT_ULONG_MASK);
                }

                flag_overflow = (v1_carry != 0);
            }
            else
            {
                UInt32 v1_carry = 0;
                UInt32 v1;

                if (ndigit_shift < MAX_DIGITS)
                {
                    v1 = this.m_digits[ndigit_shift] + ((UInt32)(a & DIGIT_ULONG_MASK)) + v1_carry;
                    if (v1_carry == 0)
                    {
                        if (v1 < this.m_digits[ndigit_shift])
                        {
                            v1_carry = 1;
                        }
                    }
                    else
                    {
                        if (v1 > this.m_digits[ndigit_shift])
                        {
                            v1_carry = 0;
                        }
                    }

                    this.m_digits[ndigit_shift] = v1;
                }

                ndigit_shift++;

                if (ndigit_shift < MAX_DIGITS)
                {
                    v1 = this.m_digits[ndigit_shift] + ((UInt32)((a >> DIGIT_SIZE_IN_BITS) & DIGIT_ULONG_MASK)) + v1_carry;
                    if (v1_carry == 0)
                    {
                        if (v1 < this.m_digits[ndigit_shift])
                        {
                            v1_carry = 1;
                        }
                    }
                    else
                    {
                        if (v1 > this.m_digits[ndigit_shift])
                        {
                            v1_carry = 0;
                        }
                    }

                    this.m_digits[ndigit_shift] = v1;
                }

                ndigit_shift++;

                for (int i = ndigit_shift; i < this.m_num_digits && v1_carry != 0; i++)
                {
                    v1 = this.m_digits[i] + v1_carry;
                    if (v1_carry == 0)
                    {
                        if (v1 < this.m_digits[i])
                        {
                            v1_carry = 1;
                        }
                    }
                    else
                    {
                        if (v1 > this.m_digits[i])
                        {
                            v1_carry = 0;
                        }
                    }

                    this.m_digits[i] = v1;
                }

                flag_overflow = (v1_carry != 0);
            }

            if (autosize)
            {
                if (flag_overflow)
                {
                    if (this.m_num_digits < MAX_DIGITS)
                    {
                        this.m_digits[this.m_num_digits] = 1;
                        this.m_num_digits++;
                    }
                    else
                    {
                        this.m_out_of_range = true;
                    }
                }

                this.TrimSize();
            }
        }
        /// <summary>
        /// Adds a 32-bit a starting at digit 0 and stops once no carry remains; the first digit
        /// receives a itself and later digits at most a carry of one. Overflow under autosize is
        /// handled as in Add. For [0xFFFFFFFF, 7] plus 1, digit 0 wraps to 0 with a carry and digit
        /// 1 becomes 8.
        /// </summary>
        public void Inc(UInt32 a = 1, bool autosize = true)
        {
            bool flag_overflow = false;

            if (USE_ALWAYS_BIGGER_VARIABLES)
            {
                UInt64 v1 = a;
                for (int i = 0; i < this.m_num_digits; i++)
                {
                    UInt64 v2;
                    v2 = ((UInt64)(this.m_digits[i])) + v1;
                    if (v2 <= DIGIT_ULONG_MASK)
                    {
                        v1 = 0;
                    }
                    else
                    {
                        v1 = 1;
                    }
                    this.m_digits[i] = (UInt32)(v2 & DIGIT_ULONG_MASK);
                    if (v1 == 0)
                    {
                        break;
                    }
                }
                flag_overflow = (v1 != 0);
            }
            else
            {
                UInt32 v1 = a;
                for (int i = 0; i < this.m_num_digits; i++)
                {
                    UInt32 v2;
                    v2 = this.m_digits[i] + v1;
                    if (v1 == 0)
                    {
                        if (v2 < this.m_digits[i])
                        {
                            v1 = 1;
                        }
                    }
                    else
                    {
                        // With a nonzero addend the digit wrapped exactly when the result is not
                        // larger than before.
                        if (v2 > this.m_digits[i])
                        {
                            v1 = 0;
                        }
                        else
                        {
                            v1 = 1;
                        }
                    }

                    this.m_digits[i] = v2;
                    if (v1 == 0)
                    {
                        break;
                    }
                }
                flag_overflow = (v1 != 0);
            }

            if (autosize)
            {
                if (flag_overflow)
                {
                    if (this.m_num_digits < MAX_DIGITS)
                    {
                        this.m_digits[this.m_num_digits] = 1;
                        this.m_num_digits++;
                    }
                    else
                    {
                        this.m_out_of_range = true;
                    }
                }
            }
        }

        /// <summary>
        /// Subtracts a with borrow from digit 0 upward, after growing to a's count under autosize.
        /// The final borrow is dropped and nothing is flagged, so a larger a leaves the wrap within
        /// the count: 1 - 2 in one digit gives 0xFFFFFFFF. The count is never trimmed.
        /// </summary>
        public void Subtract(cBigUInteger a, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }

            if (autosize)
            {
                if (this.m_num_digits < a.m_num_digits)
                {
                    this.SetNumberOfDigits(a.m_num_digits, true);
                }
            }

            if (USE_ALWAYS_BIGGER_VARIABLES)
            {
                Int64 v1_borrow = 0;
                Int64 v1;
                for (int i = 0; i < this.m_num_digits; i++)
                {
                    v1 = ((Int64)(this.m_digits[i])) - ((Int64)(a.GetADigit(i))) - v1_borrow;
                    if (v1 >= 0)
                    {
                        v1_borrow = 0;
                    }
                    else
                    {
                        v1_borrow = 1;
                        // A negative difference is brought back into digit range by adding 2^32,
                        // written as DIGIT_MAX_VALUE + 1. For example, 0 - 1 becomes 0xFFFFFFFF with
                        // borrow 1.
                        v1 = v1 + DIGIT_MAX_VALUE + 1;
                    }
                    this.m_digits[i] = (UInt32)(v1 & DIGIT_MAX_VALUE);
                }
            }
            else
            {
                UInt32 v1_borrow = 0;
                UInt32 v1;
                for (int i = 0; i < this.m_num_digits; i++)
                {
                    v1 = this.m_digits[i] - a.GetADigit(i) - v1_borrow;

                    // Mirrors Add's carry test: with no borrow in, the digit underflowed when the
                    // result rose above it; with a borrow in, it underflowed unless the result
                    // fell, since subtracting 0xFFFFFFFF plus the borrow leaves the digit
                    // unchanged.
                    if (v1_borrow == 0)
                    {
                        if (v1 > this.m_digits[i])
                        {
                            v1_borrow = 1;
                        }
                    }
                    else
                    {
                        if (v1 < this.m_digits[i])
                        {
                            v1_borrow = 0;
                        }
                    }

                    this.m_digits[i] = v1;
                }
            }
        }

        /// <summary>
        /// Subtracts a 32-bit a from digit 0 and stops once the borrow clears: [0, 1] minus 1 gives
        /// [0xFFFFFFFF, 0]. A value smaller than a wraps within its count without any flag.
        /// </summary>
        public void Dec(UInt32 a = 1)
        {
            if (USE_ALWAYS_BIGGER_VARIABLES)
            {
                Int64 v1_borrow = a;
                Int64 v1;
                for (int i = 0; i < this.m_num_digits; i++)
                {
                    v1 = this.m_digits[i] - v1_borrow;
                    if (v1 >= 0)
                    {
                        v1_borrow = 0;
                    }
                    else
                    {
                        v1_borrow = 1;
                        v1 = v1 + DIGIT_MAX_VALUE + 1;
                    }
                    this.m_digits[i] = (UInt32)(v1 & DIGIT_MAX_VALUE);
                    if (v1_borrow == 0)
                    {
                        break;
                    }
                }
            }
            else
            {
                UInt32 v1_borrow = a;
                UInt32 v1;
                for (int i = 0; i < this.m_num_digits; i++)
                {
                    v1 = this.m_digits[i] - v1_borrow;

                    if (v1_borrow == 0)
                    {
                        if (v1 > this.m_digits[i])
                        {
                            v1_borrow = 1;
                        }
                    }
                    else
                    {
                        if (v1 < this.m_digits[i])
                        {
                            v1_borrow = 0;
                        }
                        else
                        {
                            v1_borrow = 1;
                        }
                    }

                    this.m_digits[i] = v1;
                    if (v1_borrow == 0)
                    {
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Multiplies in place; a null a leaves the value unchanged, and a zero operand gives zero
        /// in one digit. Otherwise the product comes from SimpleMultiply, or from the split scheme
        /// below when USE_KARAZUBA_MULTIPLY is set and operands are large enough.
        /// </summary>
        public void Multiply(cBigUInteger a, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }

            if (this.IsZero())
            {
                this.Set(0);
                return;
            }

            if (a.IsZero())
            {
                this.Set(0);
                return;
            }

            if (USE_KARAZUBA_MULTIPLY)
            {
                int s1 = this.GetNumberOfUsedDigits();
                int s2 = a.GetNumberOfUsedDigits();
                int sm = s1;

                if (sm < s2)
                {
                    sm = s2;
                }

                // Rounding up to even gives both halves split_length digits: 5 and 3 used digits
                // give sm = 6 and split_length = 3, so no used digit lies at or above
                // 2*split_length.
                if ((sm & 0x01) != 0)
                {
                    sm = sm + 1;
                }

                if (sm > 3)
                {
                    int split_length = (sm >> 1);

                    cBigUInteger this_low = new cBigUInteger();
                    cBigUInteger this_high = new cBigUInteger();
                    cBigUInteger a_low = new cBigUInteger();
                    cBigUInteger a_high = new cBigUInteger();

                    // GetSplitted fills its first argument with the low digits and its second with
                    // the high digits.
                    this.GetSplitted(ref this_low, ref this_high, split_length);
                    a.GetSplitted(ref a_low, ref a_high, split_length);

                    this_low.TrimSize();
                    this_high.TrimSize();
                    a_low.TrimSize();
                    a_high.TrimSize();

                    cBigUInteger high_product = new cBigUInteger(this_high);
                    high_product.Multiply(a_high);

                    cBigUInteger low_product = new cBigUInteger(this_low);
                    low_product.Multiply(a_low);

                    this_high.Add(this_low);
                    a_high.Add(a_low);

                    // The cross term is (low+high)*(low'+high') - high*high' - low*low'. Both
                    // subtractions assume this order of steps.
                    cBigUInteger cross_product = new cBigUInteger(this_high);
                    cross_product.Multiply(a_high);
                    cross_product.Subtract(high_product);
                    cross_product.Subtract(low_product);

                    // Builds low + cross*B^s + high*B^(2s) in low_product, with B = 2^32 and s =
                    // split_length, by shifted additions.
                    low_product.AddLShifted(high_product, 2 * split_length);
                    low_product.AddLShifted(cross_product, split_length);

                    if (autosize)
                    {
                        low_product.TrimSize();
                    }

                    this.Set(low_product);
                }
                else
                {
                    this.SimpleMultiply(a, autosize);
                }
            }
            else
            {
                this.SimpleMultiply(a, autosize);
            }
        }
        /// <summary>
        /// Schoolbook product: each digit pair's 64-bit product, at most (2^32-1)^2, is added at
        /// offset i+j into a fresh accumulator, which then replaces this together with its own
        /// count. Loops run over full digit counts, but zero products are skipped.
        /// </summary>
        public void SimpleMultiply(cBigUInteger a, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }

            int max_number_of_digits = this.m_num_digits + a.m_num_digits;
            cBigUInteger p = new cBigUInteger(0, 0);

            for (int i = 0; i < this.m_num_digits; i++)
            {
                for (int j = 0; j < a.m_num_digits; j++)
                {
                    if ((i + j) < max_number_of_digits)
                    {
                        UInt64 vh = ((UInt64)this.m_digits[i]) * ((UInt64)a.m_digits[j]);
                        if (vh != 0)
                        {
                            p.AddLShiftedTwoDigits(vh, i + j);
                        }
                    }
                }
            }

            if (autosize)
            {
                p.TrimSize();
                // The out-of-range flag is decided from the operands' digit counts rather than
                // from the product's size; without autosize neither trimming nor flagging happens.
                if (max_number_of_digits > MAX_DIGITS)
                {
                    this.m_out_of_range = true;
                }
            }
            this.Set(p);
        }
        /// <summary>
        /// Returns a new value equal to this times the 64-bit a, leaving this unchanged: a is split
        /// into 32-bit halves, digit i times the low half is added at offset i and times the high
        /// half at offset i+1. The Knuth division uses it for the quotient estimate, which is held
        /// in 64 bits. The out-of-range flag is set on the returned value.
        /// </summary>
        private cBigUInteger ShortMultiply(UInt64 a, bool autosize = true)
        {
            UInt64 vl = (a & DIGIT_ULONG_MASK);
            UInt64 vh = ((a >> DIGIT_SIZE_IN_BITS) & DIGIT_ULONG_MASK);

            int max_result_number_of_digits = this.m_num_digits + 2;
            cBigUInteger p = new cBigUInteger(0, 0);

            for (int i = 0; i < this.m_num_digits; i++)
            {
                if (i < max_result_number_of_digits)
                {
                    UInt64 v1 = this.m_digits[i] * vl;
                    if (v1 != 0)
                    {
                        p.AddLShiftedTwoDigits(v1, i);
                    }
                }

                if ((i + 1) < max_result_number_of_digits)
                {
                    UInt64 v2 = this.m_digits[i] * vh;
                    if (v2 != 0)
                    {
                        p.AddLShiftedTwoDigits(v2, (i + 1));
                    }
                }
            }

            if (autosize)
            {
                p.TrimSize();
                if (max_result_number_of_digits > MAX_DIGITS)
                {
                    p.m_out_of_range = true;
                }
            }

            return p;
        }


        /// <summary>
        /// Replaces the value with the quotient, rounded down. A null or zero divisor leaves it
        /// unchanged; a larger divisor gives 0 and an equal one gives 1 without further work.
        /// Otherwise the Knuth routine runs when its flag is set, else the shift-and-subtract loop
        /// below.
        /// </summary>
        public void Division(cBigUInteger a, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }
            if (a.IsZero())
            {
                return;
            }
            int v1 = this.Compare(a);
            if (v1 < 0)
            {
                this.Set(0);
                return;
            }
            else if (v1 == 0)
            {
                this.Set(1);
                return;
            }

            if (USE_KNUTH_DEVISION)
            {
                this.KnuthDivisionOrModuloCalculation(a, true, autosize);
                return;
            }

            if (autosize)
            {
                if (this.m_num_digits < a.m_num_digits)
                {
                    this.SetNumberOfDigits(a.m_num_digits, true);
                }
            }

            // The quotient has no more digits than the dividend, so b and b2 are kept at this
            // width; b is a single set bit and b2 always equals a times b.
            int maximal_result_nrdigits = this.m_num_digits;

            cBigUInteger b = new cBigUInteger(1, maximal_result_nrdigits);
            cBigUInteger b2 = new cBigUInteger(a);
            b2.SetNumberOfDigits(maximal_result_nrdigits, true);


            bool b2_bigger = false;
            // Doubles both until b2 passes the dividend or b2's top bit is set, where another
            // doubling would leave the fixed width. In the first case one step back restores the
            // largest b2 not above the dividend: for 13 / 3, b2 runs 3, 6, 12, 24 and steps back
            // to 12 with b = 4.
            while (b2.IsLessEqual(this))
            {
                if (b2.m_digits[maximal_result_nrdigits - 1] >= 0x80000000)
                {
                    b2_bigger = true;
                    break;
                }
                b.BitLShift(1);
                b2.BitLShift(1);
            }

            if (!b2_bigger)
            {
                b.BitRShift(1);
                b2.BitRShift(1);
            }

            cBigUInteger remainder = new cBigUInteger(this);
            cBigUInteger result = new cBigUInteger(0, maximal_result_nrdigits);

            // From the largest multiple down, each b2 that still fits is subtracted and its bit
            // set in the quotient: for 13 / 3 that subtracts 12 (bit 4), skips 6 and 3, leaving
            // quotient 4 and remainder 1.
            while (b.IsZero() == false)
            {
                if (remainder.IsGreaterEqual(b2))
                {
                    remainder.Subtract(b2);
                    result.BitOR(b);
                }

                b.BitRShift(1);
                b2.BitRShift(1);
            }

            if (autosize)
            {
                result.TrimSize();
            }
            this.Set(result);
        }

        /// <summary>
        /// Replaces the value with the remainder. A null divisor or a value already below the
        /// divisor leaves it unchanged, and an equal value gives 0. On the Knuth path a zero
        /// divisor with a nonzero value reaches a 64-bit % by zero, which throws
        /// DivideByZeroException.
        /// </summary>
        public void Modulo(cBigUInteger a, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }

            int v1 = this.Compare(a);
            if (v1 < 0)
            {
                return;
            }
            else if (v1 == 0)
            {
                this.Set(0);
                return;
            }

            if (USE_KNUTH_DEVISION)
            {
                this.KnuthDivisionOrModuloCalculation(a, false, autosize);
                return;
            }

            // Without Knuth division the remainder is value - (value / a) * a, computed on a copy.
            cBigUInteger i1 = new cBigUInteger(this);
            i1.Division(a);
            i1.Multiply(a);

            this.Subtract(i1);

            if (autosize)
            {
                this.TrimSize();
            }
        }

        /// <summary>
        /// Shared worker for Division and Modulo: set_division true leaves the quotient in this,
        /// false the remainder, and callers have already excluded values at or below a. A one-digit
        /// divisor uses short division; longer divisors work through windows of m+1 digits with
        /// estimated quotient digits. Quotient digits are written downward from position n-1 and
        /// shifted into place at the end.
        /// </summary>
        private void KnuthDivisionOrModuloCalculation(cBigUInteger a, bool set_division, bool autosize = true)
        {
            if (a == null)
            {
                return;
            }

            int n = this.GetNumberOfUsedDigits();
            int m = a.GetNumberOfUsedDigits();

            cBigUInteger d = null;
            if (set_division)
            {
                d = new cBigUInteger(0, this.m_num_digits);
            }
            else
            {
                d = new cBigUInteger(0, 0);
            }

            int bp = n - 1;

            // Short division: each step divides the two-digit number formed by the previous
            // remainder (left in digit i+1) and digit i, stores the new remainder in digit i and
            // the quotient digit at bp, which equals i here. The quotient fits 32 bits because the
            // upper digit is below the divisor. For [5, 1] / 2, step one gives 0 remainder 1, step
            // two divides 0x1_00000005 by 2 giving 0x80000002 remainder 1.
            if (m == 1)
            {
                if (set_division)
                {
                    for (int i = n - 1; i >= 0; i--)
                    {
                        UInt64 z = this.GetTwoDigits(i);
                        UInt32 v1 = (UInt32)((z % ((UInt64)a.m_digits[0])) & DIGIT_ULONG_MASK);
                        UInt32 v2 = (UInt32)((z / ((UInt64)a.m_digits[0])) & DIGIT_ULONG_MASK);
                        this.ReplaceADigit(v1, i);
                        d.ReplaceADigit(v2, bp);
                        bp--;
                    }
                    if (this.m_digits[0] >= a.m_digits[0])
                    {
                        UInt32 v2 = (UInt32)((this.m_digits[0] / ((UInt64)a.m_digits[0])) & DIGIT_ULONG_MASK);
                        d.ReplaceADigit(v2, bp);
                        bp--;
                    }
                }
                else
                {
                    // Same short division keeping only remainders; afterwards digit 0 holds the
                    // final remainder and higher digits hold intermediate remainders, so only
                    // digit 0 is copied into d.
                    for (int i = n - 1; i >= 0; i--)
                    {
                        UInt32 v1 = (UInt32)((this.GetTwoDigits(i) % a.m_digits[0]) & DIGIT_ULONG_MASK);
                        this.ReplaceADigit(v1, i);
                    }
                    if (this.m_digits[0] >= a.m_digits[0])
                    {
                        UInt32 r = (UInt32)((this.m_digits[0] % ((UInt64)a.m_digits[0])) & DIGIT_ULONG_MASK);
                        d.Set(r);
                    }
                    else
                    {
                        d.Set(this.m_digits[0]);
                    }
                }
            }
            else
            {
                // General case: r is a working copy of the dividend that ends as the remainder.
                // With n used dividend digits and m divisor digits there are n-m+1 windows, j from
                // n-m down to 0, each covering r's digits j..j+m.
                cBigUInteger r = new cBigUInteger(this);
                int bmp = m;
                int bmp1 = bmp + 1;
                int bmp_m1 = bmp - 1;
                int bpbmp = n - 1 - bmp_m1;
                UInt32 bm1 = a.GetADigit(bmp - 1);
                // The estimate below is taken as if the window and the divisor were both shifted
                // left until the divisor's top bit is set; bm1_shifted is the divisor's top digit
                // then.
                int shift = 0;
                while ((bm1 << shift) < 0x80000000)
                {
                    shift++;
                }
                // The divisor's top bits after normalizing: its top digit shifted up by shift,
                // with the high bits of the next digit filling in. With shift 0 the right shift by
                // 32 acts on a 64-bit value and yields 0, not the unshifted digit.
                UInt64 bm1_shifted = ((UInt64)bm1 << shift) | ((UInt64)a.GetADigit(bmp - 2) >> (DIGIT_SIZE_IN_BITS - shift));
                cBigUInteger r1 = null;
                cBigUInteger a1 = new cBigUInteger(a);
                cBigUInteger nj = new cBigUInteger();
                nj.SetNumberOfDigits(bmp1, false);
                for (int j = bpbmp; j >= 0; j--)
                {
                    // The window is copied so estimate, correction and subtraction work at a fixed
                    // width of m+1 digits before the result is written back into r at the same
                    // position.
                    nj.CopyDigits(r, j, 0, bmp1);

                    // The quotient digit is estimated from the top two digits of the shifted window
                    // and the top digit of the shifted divisor. This estimate is never below the
                    // true digit and at most two above it, and the loop below corrects it
                    // downward.
                    UInt64 qj = ((nj.GetTwoDigits(bmp_m1) << shift) | ((UInt64)nj.GetADigit(bmp_m1 - 1) >> (DIGIT_SIZE_IN_BITS - shift))) / bm1_shifted;
                    // A zero estimate means the window is already below the divisor, so nothing is
                    // subtracted and a zero quotient digit is recorded.
                    if (qj > 0)
                    {
                        r1 = a1.ShortMultiply(qj);

                        // Each step lowers qj by one and takes one divisor off the trial product
                        // until it no longer exceeds the window, giving the exact quotient digit.
                        while (r1.IsGreater(nj))
                        {
                            r1.Subtract(a1);
                            qj--;
                        }
                        // Subtracting without autosize keeps the window at m+1 digits, so the copy
                        // back covers exactly the digits it came from; the digits of r above the
                        // window are already zero.
                        nj.Subtract(r1, false);
                        r.CopyDigits(nj, 0, j, bmp1);
                    }

                    if (set_division)
                    {
                        d.ReplaceADigit((UInt32)(qj & DIGIT_ULONG_MASK), bp);
                        bp--;
                    }
                }

                if (!set_division)
                {
                    r.TrimSize();
                    d.Set(r);
                }
            }

            if (set_division)
            {
                // Moves the quotient so its lowest digit sits at 0: in the general case the digit
                // for window j was written at m-1+j and bp ends at m-2, a shift of m-1 (n = 5, m =
                // 2 writes 4, 3, 2, 1 and shifts by one); in the short case bp ends at -1 and
                // nothing moves.
                d.DigitRShift(bp + 1);
            }

            if (autosize)
            {
                d.TrimSize();
            }
            this.Set(d);
        }

        /// <summary>
        /// Returns 1, 0 or -1 by value rather than by digit count: extra high digits of the longer
        /// operand decide only if one is nonzero, so [5, 0, 0] equals [5]. Otherwise digits are
        /// compared from the top of the shared length down. A null a compares as equal.
        /// </summary>
        public int Compare(cBigUInteger a)
        {
            if (a == null)
            {
                return 0;
            }

            if (a.m_num_digits > this.m_num_digits)
            {
                for (int i = a.m_num_digits - 1; i >= this.m_num_digits; i--)
                {
                    if (a.m_digits[i] > 0)
                    {
                        return -1;
                    }
                }
                for (int i = this.m_num_digits - 1; i >= 0; i--)
                {
                    if (this.m_digits[i] > a.m_digits[i])
                    {
                        return 1;
                    }
                    if (this.m_digits[i] < a.m_digits[i])
                    {
                        return -1;
                    }
                }
            }
            else if (a.m_num_digits < this.m_num_digits)
            {
                for (int i = this.m_num_digits - 1; i >= a.m_num_digits; i--)
                {
                    if (this.m_digits[i] > 0)
                    {
                        return 1;
                    }
                }
                for (int i = a.m_num_digits - 1; i >= 0; i--)
                {
                    if (this.m_digits[i] > a.m_digits[i])
                    {
                        return 1;
                    }
                    if (this.m_digits[i] < a.m_digits[i])
                    {
                        return -1;
                    }
                }
            }
            else
            {
                for (int i = this.m_num_digits - 1; i >= 0; i--)
                {
                    if (this.m_digits[i] > a.m_digits[i])
                    {
                        return 1;
                    }
                    if (this.m_digits[i] < a.m_digits[i])
                    {
                        return -1;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// True when every digit within the count is zero, however many digits that is.
        /// </summary>
        public bool IsZero()
        {
            for (int i = 0; i < this.m_num_digits; i++)
            {
                if (this.m_digits[i] != 0)
                {
                    return false;
                }
            }
            return true;
        }
        public bool IsGreater(cBigUInteger a)
        {
            return (this.Compare(a) > 0);
        }

        public bool IsGreaterEqual(cBigUInteger a)
        {
            return (this.Compare(a) >= 0);
        }

        public bool IsEqual(cBigUInteger a)
        {
            return (this.Compare(a) == 0);
        }

        public bool IsLessEqual(cBigUInteger a)
        {
            return (this.Compare(a) <= 0);
        }

        public bool IsLess(cBigUInteger a)
        {
            return (this.Compare(a) < 0);
        }

        /// <summary>
        /// Digits needed for a bit count, rounded up: 32 bits give 1, 33 give 2, and counts below 1
        /// give 0.
        /// </summary>
        public static int GetNumberOfDigitsFromBits(int number_of_bits)
        {
            if (number_of_bits < 1)
            {
                return 0;
            }
            return ((number_of_bits - 1) / DIGIT_SIZE_IN_BITS) + 1;
        }

        /// <summary>
        /// Same rounding for bytes: 4 bytes give 1 digit, 5 give 2, and counts below 1 give 0.
        /// </summary>
        public static int GetNumberOfDigitsFromBytes(int number_of_bytes)
        {
            if (number_of_bytes < 1)
            {
                return 0;
            }
            return ((number_of_bytes - 1) / DIGIT_SIZE_IN_BYTES) + 1;
        }

        public static int GetNumberOfDigitsFromBytes(byte[] data)
        {
            if ((data != null))
            {
                return cBigUInteger.GetNumberOfDigitsFromBytes(data.Length);
            }
            return 0;
        }

        /// <summary>
        /// The static helpers copy a, apply the instance operation with autosize and return the
        /// copy, so neither argument changes; any null argument gives null.
        /// </summary>
        public static cBigUInteger Add(cBigUInteger a, cBigUInteger b)
        {
            if ((a != null) && (b != null))
            {
                cBigUInteger result = new cBigUInteger(a);
                result.Add(b);
                return result;
            }
            return null;
        }

        public static cBigUInteger Subtract(cBigUInteger a, cBigUInteger b)
        {
            if ((a != null) && (b != null))
            {
                cBigUInteger result = new cBigUInteger(a);
                result.Subtract(b);
                return result;
            }
            return null;
        }

        public static cBigUInteger Multiply(cBigUInteger a, cBigUInteger b)
        {
            if ((a != null) && (b != null))
            {
                cBigUInteger result = new cBigUInteger(a);
                result.Multiply(b);
                return result;
            }
            return null;
        }

        /// <summary>
        /// A zero b returns an unchanged copy of a, as the instance Division does.
        /// </summary>
        public static cBigUInteger Division(cBigUInteger a, cBigUInteger b)
        {
            if ((a != null) && (b != null))
            {
                cBigUInteger result = new cBigUInteger(a);
                result.Division(b);
                return result;
            }
            return null;
        }

        public static cBigUInteger Modulo(cBigUInteger a, cBigUInteger b)
        {
            if ((a != null) && (b != null))
            {
                cBigUInteger result = new cBigUInteger(a);
                result.Modulo(b);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Computes a to the power exp modulo b by right-to-left square-and-multiply: for each
        /// exponent bit from the lowest, result is multiplied by the current power when the bit is
        /// set, then the power is squared, each product reduced modulo b. For a = 3, b = 7, exp = 5
        /// (binary 101): result 3, power 2, power 4, result 12 mod 7 = 5, matching 243 mod 7.
        /// </summary>
        public static cBigUInteger ExponationModulo(cBigUInteger a, cBigUInteger b, cBigUInteger exp)
        {
            if ((a != null) && (b != null) && (exp != null))
            {
                cBigUInteger result = new cBigUInteger(1, 1);
                cBigUInteger a1 = new cBigUInteger(a);
                cBigUInteger e1 = new cBigUInteger(exp);

                // Once reduced, power and result are below b, so each product needs at most twice
                // b's digit count, which stays within MAX_DIGITS only while b has at most 64
                // digits.
                while (e1.IsZero() == false)
                {
                    if ((e1.m_digits[0] & 0x01) != 0)
                    {
                        result.Multiply(a1);
                        result.Modulo(b);
                    }
                    a1.Multiply(a1);
                    a1.Modulo(b);

                    e1.BitRShift(1);
                }
                // Covers the case with no multiplication: exp zero leaves result 1, reduced here
                // to 1 mod b, which is 0 when b is 1.
                result.Modulo(b);

                return result;
            }
            return null;
        }

        /// <summary>
        /// Writes one digit only when the position lies inside the count; other positions are
        /// ignored, so the count never grows here.
        /// </summary>
        private void ReplaceADigit(UInt32 digit, int digit_position)
        {
            if ((digit_position >= 0) && (digit_position < this.m_num_digits))
            {
                this.m_digits[digit_position] = digit;
            }
        }

        /// <summary>
        /// Reads one digit, giving 0 outside the count, so a loop over one operand's length reads a
        /// shorter operand as zero-extended.
        /// </summary>
        private UInt32 GetADigit(int digit_position)
        {
            if (digit_position < 0)
            {
                return 0;
            }
            if (digit_position >= this.m_num_digits)
            {
                return 0;
            }
            return this.m_digits[digit_position];
        }

        /// <summary>
        /// Returns digits i+1 and i as one 64-bit number with digit i+1 in the high half; at the
        /// top digit the high half is 0, and outside the count the result is 0. For [5, 1],
        /// position 0 gives 0x1_00000005.
        /// </summary>
        private UInt64 GetTwoDigits(int digit_start_position)
        {
            if ((digit_start_position >= 0) && (digit_start_position < this.m_num_digits))
            {
                if (digit_start_position < (this.m_num_digits - 1))
                {
                    return (((UInt64)this.m_digits[digit_start_position + 1]) << DIGIT_SIZE_IN_BITS) | ((UInt64)this.m_digits[digit_start_position]);
                }
                else
                {
                    return ((UInt64)this.m_digits[digit_start_position]);
                }
            }
            return 0;
        }

        /// <summary>
        /// Copies copy_number_of_digits digits from from, starting at from_digit_start_position,
        /// into this starting at to_digit_start_position, changing neither count. Writes past
        /// this's count are cut off, a negative target start skips the matching leading source
        /// digits, and source positions outside from, or a null from, supply zeros.
        /// </summary>
        private void CopyDigits(cBigUInteger from, int from_digit_start_position, int to_digit_start_position, int copy_number_of_digits)
        {
            if (to_digit_start_position >= this.m_num_digits)
            {
                return;
            }

            if (to_digit_start_position < 0)
            {
                from_digit_start_position = from_digit_start_position - to_digit_start_position;
                copy_number_of_digits = copy_number_of_digits + to_digit_start_position;
                to_digit_start_position = 0;
            }

            for (int i = 0; i < copy_number_of_digits; i++)
            {
                int j = to_digit_start_position + i;

                if (j >= this.m_num_digits)
                {
                    break;
                }

                UInt32 value = 0;
                if (from != null)
                {
                    int k = from_digit_start_position + i;
                    if ((k >= 0) && (k < from.m_num_digits))
                    {
                        value = from.m_digits[k];
                    }
                }
                this.m_digits[j] = value;
            }
        }
        /// <summary>
        /// Splits into low = digits 0..split_length-1 and high = digits
        /// split_length..2*split_length-1, each with split_length digits, allocating either one if
        /// null. Digits missing from this read as zero, digits at 2*split_length and above are not
        /// copied, and the result is true in every case.
        /// </summary>
        private bool GetSplitted(ref cBigUInteger low, ref cBigUInteger high, int split_length)
        {
            if (low == null)
            {
                low = new cBigUInteger();
            }
            if (high == null)
            {
                high = new cBigUInteger();
            }

            low.SetNumberOfDigits(split_length, false);
            high.SetNumberOfDigits(split_length, false);

            int high_pos = split_length;

            for (int i = 0; i < split_length; i++)
            {
                if (i < this.m_num_digits)
                {
                    low.m_digits[i] = this.m_digits[i];
                }
                else
                {
                    low.m_digits[i] = 0;
                }

                if (high_pos < this.m_num_digits)
                {
                    high.m_digits[i] = this.m_digits[high_pos];
                }
                else
                {
                    high.m_digits[i] = 0;
                }

                high_pos++;
            }

            return true;
        }
    }
}
