/*
 * Computes the 16-byte MD5 digest of a byte array, either with its own round implementation or, on
 * request, with the framework's MD5 class. GetMD5 walks the input in 64-byte steps and calls
 * TransferBlock for each step. TransferBlock either lets the caller read the 64 bytes straight
 * from the input or builds a padded copy in a reusable buffer, and raises a flag once it has
 * written the trailing bit length, which ends the loop. Each block runs through 64 rounds that use
 * the shift table s, the constant table K and LeftRotate, and the four running words are written
 * out little-endian at the end.
 */
using System.Windows.Forms;

namespace SupportLibrary.Crypto
{
    // Source adapted from https://en.wikipedia.org/wiki/MD5#Algorithm
    public class cSimpleMD5
    {
        // s specifies the per - round shift amounts
        private static uint[] s = new uint[] {
        7, 12, 17, 22,  7, 12, 17, 22,  7, 12, 17, 22,  7, 12, 17, 22,
        5,  9, 14, 20,  5,  9, 14, 20,  5,  9, 14, 20,  5,  9, 14, 20,
        4, 11, 16, 23,  4, 11, 16, 23,  4, 11, 16, 23,  4, 11, 16, 23,
        6, 10, 15, 21,  6, 10, 15, 21,  6, 10, 15, 21,  6, 10, 15, 21
        };

        // Use binary integer part of the sines of integers (Radians) as constants:
        // for i from 0 to 63
        //     K[i] = floor(abs(sin(i + 1)) × (2 pow 32))

        private static uint[] K = new uint[] {
        0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee,
        0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
        0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be,
        0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
        0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa,
        0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
        0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed,
        0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
        0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c,
        0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
        0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05,
        0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
        0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039,
        0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
        0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1,
        0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391
        };

        // commonly known as 512 bits
        private static int BYTE_BLOCK_SIZE = 64;

        /// <summary>
        /// Rotates x left by c bits within 32 bits, so bits shifted out at the top re-enter at the
        /// bottom: x = 0x80000001 with c = 4 gives 0x00000018. The only values passed come from s,
        /// which all lie between 4 and 23.
        /// </summary>
        private static uint LeftRotate(uint x, uint c)
        {
            return (x << (int)c) | (x >> (32 - (int)c));
        }

        /// <summary>
        /// Fills data_block with the 64-byte chunk that starts at input_data_offset, or signals
        /// that the chunk can be read straight from input_data. Returns false when data_block is
        /// null or shorter than 64 bytes, or when input_data is null or empty. eob is set true
        /// only when the block just prepared carries the message length, which makes it the last
        /// one.
        /// </summary>
        private static bool TransferBlock(byte[] input_data, int input_data_offset,ref byte[] data_block, ref bool eob, ref bool use_input_data_directly)
        {
            if (data_block == null)
            {
                return false;
            }
            else
            {

                if (data_block.Length < BYTE_BLOCK_SIZE)
                {
                    return false;
                }
                else
                {
                    if (input_data == null)
                    {
                        return false;
                    }
                    else
                    {
                        if (input_data.Length == 0)
                        {
                            return false;
                        }
                        else
                        {
                            // When a full 64 bytes remain from the offset, nothing is copied or
                            // padded. With 100 input bytes, offset 0 qualifies (63 < 100) but
                            // offset 64 does not (127 >= 100).
                            if (input_data_offset + (BYTE_BLOCK_SIZE - 1) < input_data.Length)
                            {
                                use_input_data_directly = true;
                                eob = false;
                            }
                            else
                            {
                                use_input_data_directly = false;

                                int num_bits = 0;
                                bool endbit_reached = false;
                                // The offset lies past the end only when the previous block
                                // already took the last input byte and the 0x80 marker, so this
                                // block must not add a second marker. When the input length is an
                                // exact multiple of 64, the offset equals the length here and the
                                // marker is still written.
                                if (input_data_offset > input_data.Length)
                                {
                                    endbit_reached = true;
                                }

                                // Copies whatever input remains, at most 64 bytes, and counts the
                                // bits copied. num_bits stays 0 when nothing is left.
                                for (int i = 0; i < BYTE_BLOCK_SIZE; i++)
                                {
                                    if (input_data_offset + i < input_data.Length)
                                    {
                                        data_block[i] = input_data[i + input_data_offset];
                                        num_bits += 8;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }

                                // When fewer than 56 bytes were copied, the marker and the 8-byte
                                // length both fit in this block, so it becomes the last. With 3
                                // input bytes, bytes 0–2 hold data, byte 3 is 0x80, bytes 4–55 are
                                // zero, and the length 24 follows.
                                if (num_bits < (BYTE_BLOCK_SIZE * 8 - 64))
                                {
                                    // Fills from the first unused byte through byte 55. The first
                                    // filled byte gets 0x80 unless an earlier block already wrote
                                    // the marker.
                                    for (int i = num_bits / 8; i < BYTE_BLOCK_SIZE - 8; i++)
                                    {
                                        if (endbit_reached == false)
                                        {
                                            data_block[i] = 128; // hex value = 0x80
                                            endbit_reached = true;
                                        }
                                        else
                                        {
                                            data_block[i] = 0;
                                        }
                                    }


                                    // append length of message (before pre-processing), in bits, as 64-bit little-endian integer
                                    long num_bits_array = (long)(input_data.Length) * 8;
                                    // The length comes from the whole input, not from this block.
                                    // It is widened to long before the multiply, so byte counts of
                                    // 2^28 or more do not overflow int. For 3 bytes the value 24
                                    // lands as 0x18 in byte 56, with bytes 57–63 zero.
                                    data_block[BYTE_BLOCK_SIZE - 8] = (byte)((num_bits_array) & 0xFF);
                                    data_block[BYTE_BLOCK_SIZE - 7] = (byte)((num_bits_array >> 8) & 0xFF);
                                    data_block[BYTE_BLOCK_SIZE - 6] = (byte)((num_bits_array >> 16) & 0xFF);
                                    data_block[BYTE_BLOCK_SIZE - 5] = (byte)((num_bits_array >> 24) & 0xFF);
                                    data_block[BYTE_BLOCK_SIZE - 4] = (byte)((num_bits_array >> 32) & 0xFF);
                                    data_block[BYTE_BLOCK_SIZE - 3] = (byte)((num_bits_array >> 40) & 0xFF);
                                    data_block[BYTE_BLOCK_SIZE - 2] = (byte)((num_bits_array >> 48) & 0xFF);
                                    data_block[BYTE_BLOCK_SIZE - 1] = (byte)((num_bits_array >> 56) & 0xFF);

                                    // eob is set only here, so the block that carries the length
                                    // is the last one GetMD5 processes.
                                    eob = true;

                                }
                                else
                                {
                                    // With 56 to 63 data bytes there is no room for the length, so
                                    // the rest of the block gets the marker and zeros and eob
                                    // stays false. This forces one more call whose offset lies
                                    // past the end and whose block holds only zeros and the
                                    // length. Both paths rewrite every byte of data_block, so
                                    // bytes from the previous block never carry over.
                                    for (int i = num_bits / 8; i < BYTE_BLOCK_SIZE; i++)
                                    {
                                        if(endbit_reached == false)
                                        {
                                            data_block[i] = 128; // hex value = 0x80
                                            endbit_reached = true;
                                        }
                                        else
                                        {
                                            data_block[i] = 0;
                                        }
                                    }
                                    eob = false;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        // note - currently does not support the appending of data
        public static byte[] GetMD5(byte[] input_data, bool compute_reference = false)
        {
            // Null and empty arrays both return null rather than a digest. This check runs before
            // compute_reference, so those inputs never reach the framework path either.
            if (input_data == null)
            {
                return null;
            }
            else
            {
                if (input_data.Length == 0)
                {
                    return null;
                }
                else
                {
                    if (compute_reference)
                    {
                        // With compute_reference set, the framework's MD5 produces the digest and
                        // the handwritten rounds are skipped.
                        using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                        {
                            return (md5.ComputeHash(input_data));
                        }
                    }
                    else
                    {
                        // Initialize variables:
                        uint A = 0x67452301;  // A
                        uint B = 0xefcdab89;  // B
                        uint C = 0x98badcfe;  // C
                        uint D = 0x10325476;  // D

                        // TransferBlock writes both flags on every successful call before they are
                        // read. data_block is allocated once and reused for every padded block.
                        bool use_input_data_directly = true;
                        bool end_of_block = false;
                        byte[] data_block = new byte[BYTE_BLOCK_SIZE];
                        int data_block_offset = 0;

                        // Each pass consumes 64 bytes and the loop stops after the block that
                        // carries the bit length. An input of n bytes therefore takes n/64 + 1
                        // passes when n mod 64 is below 56, and n/64 + 2 otherwise (integer
                        // division). For example, 60 bytes take 2 passes and 120 bytes take 3.
                        while (end_of_block == false)
                        {
                            // break message into 512 - bit chunks

                            if (TransferBlock(input_data, data_block_offset, ref data_block, ref end_of_block, ref use_input_data_directly) == true)
                            {
                                // for each 512-bit chunk of padded message

                                // define working variables to current hash value
                                var tempA = A;
                                var tempB = B;
                                var tempC = C;
                                var tempD = D;

                                //Main loop

                                for (uint i = 0; i < 64; i++)
                                {
                                    uint F;
                                    uint g;

                                    // In rounds 0–15, B selects bit by bit between C and D, and
                                    // words are read in order. Later stages permute the word index
                                    // g: i = 17 gives g = 86 % 16 = 6, i = 33 gives 104 % 16 = 8,
                                    // and i = 50 gives 350 % 16 = 14.
                                    if (i <= 15)
                                    {
                                        F = tempD ^ (tempB & (tempC ^ tempD));
                                        g = i;
                                    }
                                    else
                                    {
                                        if (i >= 16 && i <= 31)
                                        {
                                            // In this stage D selects bit by bit between B and C.
                                            F = tempC ^ (tempD & (tempB ^ tempC));
                                            g = (5 * i + 1) % 16;
                                        }
                                        else
                                        {
                                            if (i >= 32 && i <= 47)
                                            {
                                                F = tempB ^ tempC ^ tempD;
                                                g = (3 * i + 5) % 16;
                                            }
                                            else
                                            {
                                                F = tempC ^ (tempB | ~tempD);
                                                g = (7 * i) % 16;
                                            }
                                        }
                                    }

                                    uint M_i;

                                    // Word g is assembled from four bytes, least significant
                                    // first, taken either from the input at the current offset or
                                    // from the padded buffer. Since g is at most 15, both reads
                                    // stay inside the current 64 bytes.
                                    if (use_input_data_directly)
                                    {
                                        M_i = ((uint)input_data[g * 4 + data_block_offset + 3] << 24) | ((uint)input_data[g * 4 + data_block_offset + 2] << 16) | ((uint)input_data[g * 4 + data_block_offset + 1] << 8) | input_data[g * 4 + data_block_offset];
                                    }
                                    else
                                    {
                                        M_i = ((uint)data_block[g * 4 + 3] << 24) | ((uint)data_block[g * 4 + 2] << 16) | ((uint)data_block[g * 4 + 1] << 8) | data_block[g * 4];
                                    }


                                    // The working words rotate one position each round. Old D
                                    // becomes A, while A is mixed with F, K[i] and the message
                                    // word, rotated by s[i] and added to B. B and C move down to C
                                    // and D. All additions wrap modulo 2^32 in an unchecked
                                    // context.
                                    var newD = tempD;
                                    tempD = tempC;
                                    tempC = tempB;
                                    tempB += LeftRotate(tempA + F + K[i] + M_i, s[i]);
                                    tempA = newD;
                                }

                                // Adding each block's result back into A–D chains the blocks, so
                                // every block's output depends on all earlier ones.
                                A += tempA;
                                B += tempB;
                                C += tempC;
                                D += tempD;

                                // The offset also advances after the padding-only block, which is
                                // why TransferBlock can receive an offset beyond the input length.
                                data_block_offset += BYTE_BLOCK_SIZE;
                            }
                            else
                            {
                                // Input and buffer are already checked above, so this path returns
                                // null only if TransferBlock still rejects its arguments.
                                return null;
                            }
                        }

                        // The digest is A, B, C and D in that order, each written least
                        // significant byte first. For example, A = 0x01234567 contributes 67 45 23
                        // 01.
                        byte[] md5_byte_array = {(byte)(A & 0xff), (byte)((A >> 8) & 0xff), (byte)((A >> 16) & 0xff), (byte)((A >> 24) & 0xff),
                                                 (byte)(B & 0xff), (byte)((B >> 8) & 0xff), (byte)((B >> 16) & 0xff), (byte)((B >> 24) & 0xff),
                                                 (byte)(C & 0xff), (byte)((C >> 8) & 0xff), (byte)((C >> 16) & 0xff), (byte)((C >> 24) & 0xff),
                                                 (byte)(D & 0xff), (byte)((D >> 8) & 0xff), (byte)((D >> 16) & 0xff), (byte)((D >> 24) & 0xff)
                        };
                        return md5_byte_array;
                    }
                }
            }

        }
    }
}
