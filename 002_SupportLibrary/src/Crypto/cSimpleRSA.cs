using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SupportLibrary.Crypto
{
    /// <summary>
    /// Raw RSA on whole buffers: the data is read as one little-endian unsigned integer and raised
    /// to an exponent modulo the key modulus.
    /// </summary>
    public class cSimpleRSA
    {
        /// <summary>
        /// Default padding value
        /// </summary>
        private const byte PADDING_VALUE_DEFAULT = 0;

        /// <summary>
        /// Hold the public key needed to encrypt, sign or verify
        /// </summary>
        private cBigUInteger m_public_key = null;

        /// <summary>
        /// Hold the private key needed to decrypt, sign or verify
        /// </summary>
        private cBigUInteger m_private_key = null;

        /// <summary>
        /// Hold the RSA modulus needed to encrypt, decrypt, sign or verify
        /// </summary>
        private cBigUInteger m_rsa_modulus = null;

        /// <summary>
        /// Hold the padding value to apply in various operation
        /// </summary>
        private byte m_padding_value = cSimpleRSA.PADDING_VALUE_DEFAULT;

        /// <summary>
        /// Class constructor from PEM Base64 string keys
        /// </summary>
        /// <param name="pem_key">Should be the same data than given by OpenSSL (PKCS1/X.509)</param>
        /// <param name="padding_value">Assert this is the right padding to apply</param>
        public cSimpleRSA(string pem_key, byte padding_value = cSimpleRSA.PADDING_VALUE_DEFAULT)
        {
            // A "PUBLIC KEY" PEM leaves m_private_key null, so Decrypt and Sign need an "RSA
            // PRIVATE KEY" PEM.
            ReadPemKey(pem_key, out m_public_key, out m_private_key, out m_rsa_modulus);
            m_padding_value = padding_value;
        }

        /// <summary>
        /// Reads a PEM key: "RSA PRIVATE KEY" (PKCS#1: version, modulus, public and private
        /// exponent, ...) or "PUBLIC KEY" (X.509: algorithm, then a bit string holding the PKCS#1
        /// modulus and public exponent). A public key leaves private_key null.
        /// </summary>
        internal static void ReadPemKey(string pem_key, out cBigUInteger public_key, out cBigUInteger private_key, out cBigUInteger rsa_modulus)
        {
            string base64 = "";
            // Armour lines start with "-----" and are dropped; the remaining lines are joined
            // without line breaks.
            foreach (string line in pem_key.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("-----") == false)
                {
                    base64 += line.Trim();
                }
            }
            // Throws FormatException when the joined text is not valid Base64.
            byte[] der = Convert.FromBase64String(base64);

            int offset = 0;
            int length;
            // Enters the outer SEQUENCE; offset now points at its first element.
            ReadDerHeader(der, ref offset, out length);
            // The key type comes from the PEM label text, not from the DER content.
            if (pem_key.Contains("BEGIN PUBLIC KEY"))
            {
                // skip the algorithm identifier, then enter the bit string after its unused-bits byte
                ReadDerHeader(der, ref offset, out length);
                offset += length;
                ReadDerHeader(der, ref offset, out length);
                offset++;
                // Enters the inner SEQUENCE holding the modulus and public exponent.
                ReadDerHeader(der, ref offset, out length);
            }

            List<byte[]> integers = new List<byte[]>();
            // Stops at the end of the data or at the first element that is not an INTEGER (tag
            // 0x02).
            while (offset < der.Length && ReadDerHeader(der, ref offset, out length) == 0x02)
            {
                // DER puts a 0x00 in front of a positive integer whose top bit is set
                int start = offset;
                // length > 1 keeps a zero value as one byte. Example: 00 C3 becomes C3 with length
                // 1.
                while (length > 1 && der[start] == 0x00)
                {
                    start++;
                    length--;
                }
                byte[] integer = new byte[length];
                Array.Copy(der, start, integer, 0, length);
                integers.Add(integer);
                offset = start + length;
            }

            // Two integers mean a public key (modulus, exponent). A PKCS#1 private key starts with
            // a version integer, so modulus, public and private exponent sit at 1, 2 and 3. Fewer
            // integers than needed throw ArgumentOutOfRangeException.
            int first = (integers.Count == 2) ? 0 : 1;
            // DER integers are big-endian, hence true.
            rsa_modulus = new cBigUInteger(integers[first], true);
            public_key = new cBigUInteger(integers[first + 1], true);
            private_key = (first == 1) ? new cBigUInteger(integers[first + 2], true) : null;
        }

        /// <summary>
        /// Returns the tag of the DER element at offset and its content length, and moves offset
        /// to the content.
        /// </summary>
        private static int ReadDerHeader(byte[] der, ref int offset, out int length)
        {
            // Below 0x80 the length byte is the length. Otherwise its low 7 bits count the
            // big-endian length bytes that follow. Example: 82 01 0A gives 266. Reading past the
            // array throws IndexOutOfRangeException.
            int tag = der[offset++];
            length = der[offset++];
            if (length > 0x7F)
            {
                int num_length_bytes = length & 0x7F;
                length = 0;
                for (int i = 0; i < num_length_bytes; i++)
                {
                    length = (length << 8) | der[offset++];
                }
            }
            return tag;
        }

        /// <summary>
        /// Class constructor from byte array keys
        /// </summary>
        /// <param name="public_key">Public key if first 2 bytes (MSB then LSB) is size then content. Otherwise size is computed</param>
        /// <param name="private_key">Private key if first 2 bytes (MSB then LSB) is size then content. Otherwise size is computed</param>
        /// <param name="rsa_modulus">RSA_Modulus if first 2 bytes (MSB then LSB) is size then content. Otherwise size is computed</param>
        /// <param name="reverse_byte_order">True: the 3 keys will be considered Big/MSB. False: the 3 keys will be Little/LSB</param>
        /// <param name="padding_value">Assert this is the right padding to apply</param>
        public cSimpleRSA(byte[] public_key, byte[] private_key, byte[] rsa_modulus, bool reverse_byte_order, byte padding_value = cSimpleRSA.PADDING_VALUE_DEFAULT)
        {
            m_public_key = new cBigUInteger(public_key, reverse_byte_order);
            m_private_key = new cBigUInteger(private_key, reverse_byte_order);
            m_rsa_modulus = new cBigUInteger(rsa_modulus, reverse_byte_order);
            m_padding_value = padding_value;
        }

        /// <summary>
        /// Encrypt que data given as parameter with class public key
        /// </summary>
        /// <param name="data_to_encrypt">Data to encrypt with the public key</param>
        /// <param name="compute_reference">True to compute with System.Numerics.BigInteger instead</param>
        /// <returns>Encrypted data</returns>
        public byte[] Encrypt(byte[] data_to_encrypt, bool compute_reference = false)
        {
            // Null gives null and empty gives an empty array, without using the key.
            if (data_to_encrypt == null) return null;
            if (data_to_encrypt.Length == 0) return new byte[0];

            // Always in Little Endian
            cBigUInteger data_in = new cBigUInteger(data_to_encrypt, false);

            // BigInteger.ToByteArray returns little-endian two's complement, so this result can
            // end with an extra 0x00 sign byte.
            if (compute_reference)
            {
                // https://learn.microsoft.com/en-us/dotnet/api/system.numerics.biginteger?redirectedfrom=MSDN&view=net-9.0
                System.Numerics.BigInteger big_data_in = new System.Numerics.BigInteger(data_in.Serialize(true));
                System.Numerics.BigInteger big_mod = new System.Numerics.BigInteger(m_rsa_modulus.Serialize(true));
                System.Numerics.BigInteger big_pub = new System.Numerics.BigInteger(m_public_key.Serialize(true));
                return System.Numerics.BigInteger.ModPow(big_data_in, big_pub, big_mod).ToByteArray();
            }
            // c = m^e mod n with the public exponent.
            return cBigUInteger.ExponationModulo(data_in, m_rsa_modulus, m_public_key).Serialize(false);
        }

        /// <summary>
        /// Decrypt que data given as parameter with class private key
        /// </summary>
        /// <param name="data_to_decrypt">Data to decrypt with the private key</param>
        /// <param name="compute_reference">True to compute with System.Numerics.BigInteger instead</param>
        /// <returns>Decrypted data</returns>
        public byte[] Decrypt(byte[] data_to_decrypt, bool compute_reference = false)
        {
            if (data_to_decrypt == null) return null;
            if (data_to_decrypt.Length == 0) return new byte[0];

            // Always in Little Endian
            cBigUInteger data_in = new cBigUInteger(data_to_decrypt, false);

            if (compute_reference)
            {
                // https://learn.microsoft.com/en-us/dotnet/api/system.numerics.biginteger?redirectedfrom=MSDN&view=net-9.0
                System.Numerics.BigInteger big_data_in = new System.Numerics.BigInteger(data_in.Serialize(true));
                System.Numerics.BigInteger big_mod = new System.Numerics.BigInteger(m_rsa_modulus.Serialize(true));
                System.Numerics.BigInteger big_priv = new System.Numerics.BigInteger(m_private_key.Serialize(true));
                return System.Numerics.BigInteger.ModPow(big_data_in, big_priv, big_mod).ToByteArray();
            }
            // m = c^d mod n; needs a private key.
            return cBigUInteger.ExponationModulo(data_in, m_rsa_modulus, m_private_key).Serialize(false);
        }

        /// <summary>
        /// Sign que data given as parameter with class private key
        /// </summary>
        /// <param name="data_to_sign">Data to sign with the private key</param>
        /// <param name="use_hash">True: data_to_sign will be hashed prior to be signed</param>
        /// <returns>Signed data</returns>
        public byte[] Sign(byte[] data_to_sign, bool use_hash = true)
        {
            if (data_to_sign == null) return null;
            if (data_to_sign.Length == 0) return new byte[0];
            if (use_hash)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    // With use_hash, the 32-byte SHA-256 digest is signed instead of the data.
                    data_to_sign = sha.ComputeHash(data_to_sign);
                }
            }

            // Always in Little Endian
            cBigUInteger data_in = new cBigUInteger(data_to_sign, false);
            // s = h^d mod n with the private exponent.
            return cBigUInteger.ExponationModulo(data_in, m_rsa_modulus, m_private_key).Serialize(false);
        }

        /// <summary>
        /// Verify that the signed data is correct (ie: sinature + data_to_verify match)
        /// </summary>
        /// <param name="data_to_verify">Data to verify the signature, length should match</param>
        /// <param name="data_signature">Signed data to unsign und verify with public key</param>
        /// <param name="use_hash">True: data_to_verify will be hashed prior to be unsigned</param>
        /// <returns></returns>
        public bool Verify(byte[] data_to_verify, byte[] data_signature, bool use_hash = true)
        {
            // Null or empty data or signature is a failed verification, not an error.
            if (data_to_verify == null) return false;
            if (data_to_verify.Length == 0) return false;
            if (data_signature == null) return false;
            if (data_signature.Length == 0) return false;

            if (use_hash)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    data_to_verify = sha.ComputeHash(data_to_verify);
                }
            }

            // Always in Little Endian
            cBigUInteger data_in = new cBigUInteger(data_signature, false);
            // Recovers h = s^e mod n with the public exponent.
            byte[] data_out = cBigUInteger.ExponationModulo(data_in, m_rsa_modulus, m_public_key).Serialize(false);

            // A match needs the same length and the same bytes. The loop returns at the first
            // differing byte.
            if (data_out.Length != data_to_verify.Length) return false;
            for (int i = 0; i < data_out.Length; i++)
            {
                if (data_out[i] != data_to_verify[i]) return false;
            }
            return true;
        }
    }
}
