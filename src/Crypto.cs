using System;
using System.Security.Cryptography;
using System.Text;

namespace TorlaNex.Utilities
{
	/// <summary>
	/// Message encryption: AES with a fresh IV in front of each message and an HMAC behind it,
	/// so that a message made with another key is refused.
	/// </summary>
	public class Crypto
	{
		private const int IvSize = 16;
		private const int MacSize = 32;
		private readonly byte[] aesKey = new byte[32];
		private readonly byte[] macKey = new byte[32];

		public Crypto(string key)
		{
			using (var sha = SHA512.Create())
			{
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
				Buffer.BlockCopy(hash, 0, aesKey, 0, 32);
				Buffer.BlockCopy(hash, 32, macKey, 0, 32);
			}
		}

		/// <summary>
		/// Encrypts data in place into [IV][ciphertext][HMAC].
		/// </summary>
		public void Encrypt(ByteArr data)
		{
			using (var aes = Aes.Create())
			using (var hmac = new HMACSHA256(macKey))
			{
				aes.GenerateIV();
				byte[] cipher;
				using (var encryptor = aes.CreateEncryptor(aesKey, aes.IV))
					cipher = encryptor.TransformFinalBlock(data, 0, data.Length);

				data.SetLength(IvSize + cipher.Length + MacSize);
				Buffer.BlockCopy(aes.IV, 0, data, 0, IvSize);
				Buffer.BlockCopy(cipher, 0, data, IvSize, cipher.Length);
				Buffer.BlockCopy(hmac.ComputeHash(data, 0, IvSize + cipher.Length), 0, data, IvSize + cipher.Length, MacSize);
			}
		}

		/// <summary>
		/// Decrypts data in place; throws when it was not made with this key.
		/// </summary>
		public void Decrypt(ByteArr data)
		{
			int cipherLength = data.Length - IvSize - MacSize;
			using (var aes = Aes.Create())
			using (var hmac = new HMACSHA256(macKey))
			{
				byte[] mac = hmac.ComputeHash(data, 0, IvSize + cipherLength);
				for (int i = 0; i < MacSize; i++)
					if (mac[i] != data[IvSize + cipherLength + i])
						throw new CryptographicException("Message was not made with this key");

				byte[] iv = new byte[IvSize];
				Buffer.BlockCopy(data, 0, iv, 0, IvSize);
				byte[] plain;
				using (var decryptor = aes.CreateDecryptor(aesKey, iv))
					plain = decryptor.TransformFinalBlock(data, IvSize, cipherLength);

				data.SetLength(plain.Length);
				Buffer.BlockCopy(plain, 0, data, 0, plain.Length);
			}
		}
	}
}
