/*
 * Checks cSimpleMD5 against the framework's MD5. It also checks the two cSimpleRSA classes from
 * the Crypto and CryptoRSA namespaces against each other, against a key built from raw bytes, and
 * against textbook RSA computed with BigInteger. The RSA keys are PEM files read from data/
 * relative to the working folder.
 */
using SupportLibrary.Crypto;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Tests
{
    public class CryptoTests
    {
        // The key pair in data/ was made by openssl (genrsa -traditional 1024, rsa -pubout); its
        // modulus and private exponent as openssl prints them.
        const string MODULUS = "CC45E4BAB5F35A3B1B2844F372EE413FDF60CDFD1EB3A0B17B7CBAD81AF54F50D4A085F26FEB77892C22B6DDDAE674A22BF84B4282A40337577D90F3BEF0A903DBB0D1F935E0F8540424C8C2C23B5425A39E8B6E7410BC2156DC419832B222D0AE37CA2082D4652952C3E3B66D71037B7E6AD390A99D19E1B402031DFE16B821";
        const string PRIVATE_EXPONENT = "239B8B6380940B068295626F8D793AA687A9B83E873B88A7677F3692B5204DD3293D521C10A65B0FEE419EDECD699EAB263F01DF762660E924B71EAD5E7B54FAA722E33789F72CDEBB9FAED5FAEF2F0C2C8EE653E13C2847532D8C93D1F90EDA1DE9CA7861D9991289A515CDA1E042C52FEBEE6C99B1EE9947A115CA563EE281";

        /// <summary>
        /// Turns each pair of hex digits into one byte, keeping the written order; an odd last
        /// digit is ignored by the integer division.
        /// </summary>
        static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => System.Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        static string Md5Hex(byte[] data)
        {
            return string.Concat(cSimpleMD5.GetMD5(data).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void Md5OfAnyLengthMatchesTheFramework()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Md5Hex(Encoding.ASCII.GetBytes("abc")));
            // MD5 pads with one byte and an eight-byte length to a multiple of 64. So 55 is the
            // longest input that fits one block, 56 needs two, and 63, 64 and 200 cross further
            // block edges.
            foreach (int length in new[] { 55, 56, 63, 64, 200 })
            {
                byte[] data = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 3)).ToArray();
                Assert.Equal(MD5.Create().ComputeHash(data), cSimpleMD5.GetMD5(data));
            }
            // Empty input gives null, not the digest of nothing.
            Assert.Null(cSimpleMD5.GetMD5(new byte[0]));
        }

        [Fact]
        public void RsaPemKeysEncryptAndDecryptAsTheByteArrayKeys()
        {
            string public_pem = File.ReadAllText("data/rsa_public.pem");
            string private_pem = File.ReadAllText("data/rsa_private.pem");
            byte[] message = Encoding.ASCII.GetBytes("firmware key 42");
            // 65537 as big-endian bytes.
            byte[] public_exponent = new byte[] { 0x01, 0x00, 0x01 };

            byte[] cipher = new SupportLibrary.Crypto.cSimpleRSA(public_pem).Encrypt(message);
            byte[] plain = new SupportLibrary.Crypto.cSimpleRSA(private_pem).Decrypt(cipher);
            byte[] cipher_from_bytes = new SupportLibrary.Crypto.cSimpleRSA(public_exponent, Hex(PRIVATE_EXPONENT), Hex(MODULUS), true).Encrypt(message);
            // BigInteger reads little-endian two's complement. The appended zero keeps the message
            // positive, and the leading 00 on the modulus becomes its top byte after the
            // big-endian hex is reversed. The expected cipher is thus the message to the power
            // 65537 modulo n, with no padding.
            BigInteger expected = BigInteger.ModPow(new BigInteger(message.Concat(new byte[] { 0 }).ToArray()), 65537, new BigInteger(Hex("00" + MODULUS).Reverse().ToArray()));

            Assert.Equal(cipher_from_bytes, cipher);
            Assert.Equal(expected, new BigInteger(cipher.Concat(new byte[] { 0 }).ToArray()));
            // The decrypted block may be longer than the message, and the extra bytes are all
            // zero.
            Assert.Equal(message, plain.Take(message.Length));
            Assert.All(plain.Skip(message.Length), value => Assert.Equal(0, value));

            byte[] cipher2 = new SupportLibrary.CryptoRSA.cSimpleRSA(public_pem).Encrypt(message);
            byte[] plain2 = new SupportLibrary.CryptoRSA.cSimpleRSA(private_pem).Decrypt(cipher2);
            // Both classes give the same cipher, as the unpadded result above is deterministic.
            Assert.Equal(cipher, cipher2);
            Assert.Equal(message, plain2.Take(message.Length));
        }

        [Fact]
        public void RsaSignaturesVerifyOnlyForTheSignedData()
        {
            byte[] data = Encoding.ASCII.GetBytes("signed firmware");
            byte[] other = Encoding.ASCII.GetBytes("other firmware");
            SupportLibrary.Crypto.cSimpleRSA private_key = new SupportLibrary.Crypto.cSimpleRSA(File.ReadAllText("data/rsa_private.pem"));
            SupportLibrary.Crypto.cSimpleRSA public_key = new SupportLibrary.Crypto.cSimpleRSA(File.ReadAllText("data/rsa_public.pem"));
            SupportLibrary.CryptoRSA.cSimpleRSA private_key2 = new SupportLibrary.CryptoRSA.cSimpleRSA(File.ReadAllText("data/rsa_private.pem"));
            SupportLibrary.CryptoRSA.cSimpleRSA public_key2 = new SupportLibrary.CryptoRSA.cSimpleRSA(File.ReadAllText("data/rsa_public.pem"));

            byte[] signature = private_key.Sign(data);
            // Signing is deterministic, so both classes must produce identical bytes.
            Assert.Equal(signature, private_key2.Sign(data));
            Assert.True(public_key.Verify(data, signature));
            Assert.False(public_key.Verify(other, signature));
            Assert.True(public_key2.Verify(data, signature));
            Assert.False(public_key2.Verify(other, signature));
            // An empty signature yields false rather than an exception.
            Assert.False(public_key.Verify(data, new byte[0]));
        }
    }
}
