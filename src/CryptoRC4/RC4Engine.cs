using System;
using System.Collections;
using System.Text;

namespace CryptoRC4
{
	/// <summary>
	/// RC4 on strings: Encrypt turns InClearText into CryptedText, one char per cipher byte, and
	/// Decrypt turns CryptedText back into InClearText, both with EncryptionKey.
	/// </summary>
	public class RC4Engine
	{
		public string InClearText;
		public string CryptedText;
		public string EncryptionKey;

		public void Encrypt()
		{
			string hex = RC4.encrypt(InClearText, EncryptionKey);
			StringBuilder crypted = new StringBuilder();
			for (int i = 0; i < hex.Length; i += 2)
			{
				crypted.Append((char)Convert.ToByte(hex.Substring(i, 2), 16));
			}
			CryptedText = crypted.ToString();
		}

		public void Decrypt()
		{
			ArrayList chars = new ArrayList();
			foreach (char c in CryptedText)
			{
				chars.Add((int)c);
			}
			InClearText = RC4.decrypt(RC4.charsToHex(chars), EncryptionKey);
		}
	}
}
