/*
 * Produces and checks 64-byte password records. The UTF-8 password is hashed, merged with 32
 * random bytes, and hashed again, and that random block is appended. Verify rebuilds the same
 * value from the stored block and compares the whole record. EmptyPasswordHash is simply Encrypt
 * applied to the empty string.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using ZENSANIA.Explorer;
using ZENSANIA.Security;
using LookupStrings;

namespace PasswordHashing
{
	/// <summary>
	/// 密码提供者
	/// </summary>
	internal class PasswordHasher : IPasswordProvider
	{
		private const int SHA256Length = 32;

		#region IPasswordProvider 成员
		/// <summary>
		/// 返回空口令的密文
		/// </summary>
		/// <returns></returns>
		public byte[] EmptyPasswordHash()
		{
			return Encrypt(string.Empty);
		}
		/// <summary>
		/// 加密用户口令
		/// </summary>
		/// <param name="password"></param>
		/// <returns></returns>
		public byte[] Encrypt(string password)
		{
			if (password == null)
			{
				// A null password is rejected rather than treated as empty.
				throw new ArgumentNullException(StringTable.GetString(6462), StringTable.GetString(6482));
			}
			byte[] bts = Encoding.UTF8.GetBytes(password);
			bts = Hash.Compute(bts, SHA256Length);
			using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
			{
				// A new random block is drawn on every call, so encrypting the same password twice
				// gives different results.
				byte[] rndBlock = new byte[SHA256Length];
				rnd.GetBytes(rndBlock);
				bts = Bytes.Merge(bts, rndBlock);
				bts = Hash.Compute(bts, SHA256Length);
				// Verify reads the random block back from offset 32, so the record is expected to
				// be the 32-byte digest followed by the 32-byte block.
				bts = Bytes.Merge(bts, rndBlock);
			}
			return bts;
		}
		/// <summary>
		/// 验证口令
		/// </summary>
		/// <param name="password"></param>
		/// <param name="cipher"></param>
		/// <returns></returns>
		public bool Verify(string password, byte[] cipher)
		{
			if (password == null)
			{
				throw new ArgumentNullException(StringTable.GetString(6504), StringTable.GetString(6524));
			}
			if (cipher == null)
			{
				throw new ArgumentNullException(StringTable.GetString(6546), StringTable.GetString(6556));
			}
			// Only a record of exactly 64 bytes (2 × 32) is accepted.
			if (cipher.Length != SHA256Length * 2)
			{
				throw new ArgumentException(StringTable.GetString(6578), StringTable.GetString(6624));
			}
			byte[] bts = Encoding.UTF8.GetBytes(password);
			bts = Hash.Compute(bts, SHA256Length);
			byte[] key = new byte[SHA256Length];
			// Copies out the random block saved by Encrypt so the same second hash can be
			// repeated.
			Buffer.BlockCopy(cipher, SHA256Length, key, 0, SHA256Length);
			bts = Bytes.Merge(bts, key);
			bts = Hash.Compute(bts, SHA256Length);
			bts = Bytes.Merge(bts, key);
			// The password matches only if the rebuilt 64 bytes equal the stored record according
			// to Bytes.Equals.
			return Bytes.Equals(bts, cipher);
		}
		#endregion
	}
}
