/*
 * Performs RSA-style modular exponentiation on whole byte arrays. Each operation turns its input
 * into a cBigUInteger, raises it to the public or private exponent modulo the stored modulus
 * through ExponationModulo, and serializes the result. The keys come either from a PEM string or
 * from three raw byte arrays. Sign and Verify can hash the message with SHA-256 first, and Verify
 * recomputes the signed value with the public exponent and compares it byte by byte.
 */
using System.Security.Cryptography;
using SupportLibrary.Crypto;

namespace SupportLibrary.CryptoRSA
{
	public class cSimpleRSA
	{
		cBigUInteger m_public_key;
		cBigUInteger m_private_key;
		cBigUInteger m_rsa_modulus;

		byte m_padding_value;

		public cSimpleRSA(string pem_key, byte padding_value = 0)
		{
			// Parsing is done by the static cSimpleRSA in SupportLibrary.Crypto, which has the
			// same name as this class, so the full namespace is what selects it.
			SupportLibrary.Crypto.cSimpleRSA.ReadPemKey(pem_key, out this.m_public_key, out this.m_private_key, out this.m_rsa_modulus);
			this.m_padding_value = padding_value;
		}

		public cSimpleRSA(byte[] public_key, byte[] private_key, byte[] rsa_modulus, bool reverse_byte_order, byte padding_value = 0)
		{
			// All three values are built with the same byte-order flag, so the three arrays must
			// use one layout.
			this.m_public_key = new cBigUInteger(public_key, reverse_byte_order);
			this.m_private_key = new cBigUInteger(private_key, reverse_byte_order);
			this.m_rsa_modulus = new cBigUInteger(rsa_modulus, reverse_byte_order);

			this.m_padding_value = padding_value;
		}

		public byte[] Encrypt(byte[] data_to_encrypt)
		{
			if (data_to_encrypt == null)
			{
				return (null);
			}

			// Empty input returns an empty array without running the exponentiation.
			if (data_to_encrypt.Length == 0)
			{
				return (new byte[0]);
			}

			// Encryption uses the public exponent, while Decrypt and Sign use the private one. The
			// input's numeric value must be below the modulus for a round trip to give back the
			// same number.
			return (cBigUInteger.ExponationModulo(new cBigUInteger(data_to_encrypt, false), this.m_rsa_modulus, this.m_public_key).Serialize());
		}

		public byte[] Decrypt(byte[] data_to_decrypt)
		{
			if (data_to_decrypt == null)
			{
				return (null);
			}

			if (data_to_decrypt.Length == 0)
			{
				return (new byte[0]);
			}

			return (cBigUInteger.ExponationModulo(new cBigUInteger(data_to_decrypt, false), this.m_rsa_modulus, this.m_private_key).Serialize());
		}

		public byte[] Sign(byte[] data_to_sign, bool use_hash = true)
		{
			if (data_to_sign == null)
			{
				return (null);
			}

			if (data_to_sign.Length == 0)
			{
				return (new byte[0]);
			}

			// With hashing on, the 32-byte SHA-256 digest is exponentiated instead of the message,
			// so Verify must be called with the same use_hash value.
			if (use_hash)
			{
				using (SHA256Managed sha = new SHA256Managed())
				{
					data_to_sign = sha.ComputeHash(data_to_sign);
				}
			}

			return (cBigUInteger.ExponationModulo(new cBigUInteger(data_to_sign, false), this.m_rsa_modulus, this.m_private_key).Serialize());
		}

		public bool Verify(byte[] data_to_verify, byte[] data_signature, bool use_hash = true)
		{
			if (data_to_verify == null)
			{
				return (false);
			}

			if (data_to_verify.Length == 0)
			{
				return (false);
			}

			if (data_signature == null)
			{
				return (false);
			}

			if (data_signature.Length == 0)
			{
				return (false);
			}

			if (use_hash)
			{
				using (SHA256Managed sha = new SHA256Managed())
				{
					data_to_verify = sha.ComputeHash(data_to_verify);
				}
			}

			byte[] bytes = cBigUInteger.ExponationModulo(new cBigUInteger(data_signature, false), this.m_rsa_modulus, this.m_public_key).Serialize();
			// A length mismatch fails at once. Otherwise every byte must match for the signature
			// to be accepted.
			if (bytes.Length == data_to_verify.Length)
			{
				for (int p = 0; p < bytes.Length; p++)
				{
					if (bytes[p] != data_to_verify[p])
					{
						return (false);
					}
				}
				return (true);
			}
			else
			{
				return (false);
			}
		}
	}
}
