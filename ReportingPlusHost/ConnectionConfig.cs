/*
 * Holds one database connection's settings and turns them into connection strings and a display
 * description. ReadConnection decodes the Server, User and Password attributes, trying the nested
 * Cipher format first and then CryptString, and notes a value that could not be decoded in
 * UnsecureFlag. It then splits any Security part off the server text and fills missing literal
 * delimiters. CreateConnectionString and CreateSecureConnectionString rebuild the text from those
 * parts, and Cipher.Encrypt produces the format Decrypt accepts.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

using InForum.Document.Template.ExternalFormatedDocument;
using InForum.Resources;

namespace ReportingPlusHost
{
	internal class ConnectionConfig
	{
		/// <summary>
		/// Its length, 10, is the offset ReadConnection adds to reach the text after it.
		/// </summary>
		private const string SECURITY_PREAMBLE = ";Security=";
		private const string SECURITY_REPOSITORY = "{REPOSITORY}";

		internal string Key;
		internal string Name;
		internal int ConnectionType;
		internal string Server;
		internal string Security;
		internal string User;
		internal string Password;
		internal string SecureConnectionString;
		/// <summary>
		/// 0 when every value decoded, otherwise 2, 4 or 1 for a failed Server, User or Password. A
		/// later failure overwrites an earlier one.
		/// </summary>
		internal int UnsecureFlag;
		internal string StringPrefix;
		internal string StringSufix;
		internal string NumberPrefix;
		internal string NumberSufix;
		internal string DatePrefix;
		internal string DateSufix;

		/// <summary>
		/// Expects the reader on a Connection element; int.Parse throws when Type is missing.
		/// Decrypt returns its input unchanged when the cipher preamble is absent, and that
		/// equality is how a value in the other format is detected.
		/// </summary>
		internal void ReadConnection(XmlReader xml)
		{
			Key = xml.GetAttribute("Key");

			if(Key == null)
				Key = string.Empty;

			Name = xml.GetAttribute("Name");

			if(Name == null)
				Name = string.Empty;

			ConnectionType = int.Parse(xml.GetAttribute("Type"));

			string cipher = xml.GetAttribute("Server");

			if((Server = Cipher.Decrypt(cipher)) == cipher)
			{
				try
				{
					Server = ExternalSource.CryptString(false, cipher);
				}
				catch
				{
					Server = cipher;
					UnsecureFlag = 2;
				}
			}

			// Ricerca security (in passato era user + password, ora il passaggio in Server)

			int pos = Server.IndexOf(SECURITY_PREAMBLE);
			// Only pos > 0 is accepted, so a preamble at index 0 is not split off. {REPOSITORY} in
			// the security part is replaced with the current directory.
			if(pos > 0)
			{
				Security = Server.Substring(pos + 10);

				Security = Security.Replace(
					SECURITY_REPOSITORY,
					Environment.CurrentDirectory);

				Server = Server.Substring(0, pos);
			}

			// User e Password

			cipher = xml.GetAttribute("User");

			if((User = Cipher.Decrypt(cipher)) == cipher)
			{
				try
				{
					User = string.IsNullOrEmpty(cipher) ?
						cipher :
						ExternalSource.CryptString(false, cipher);
				}
				catch
				{
					User = cipher;
					UnsecureFlag = 4;	// Per convenzione
				}
			}

			cipher = xml.GetAttribute("Password");

			if((Password = Cipher.Decrypt(cipher)) == cipher)
			{
				try
				{
					Password = string.IsNullOrEmpty(cipher) ?
						cipher :
						ExternalSource.CryptString(false, cipher);
				}
				catch
				{
					Password = cipher;
					UnsecureFlag = 1;
				}
			}

			StringPrefix = xml.GetAttribute("StrPrefix");
			StringSufix = xml.GetAttribute("StrSufix");
			NumberPrefix = xml.GetAttribute("NumPrefix");
			NumberSufix = xml.GetAttribute("NumSufix");
			DatePrefix = xml.GetAttribute("DatePrefix");
			DateSufix = xml.GetAttribute("DateSufix");

			CorrectPrefixAndSufix();
		}

		/// <summary>
		/// Fills only delimiters still null after reading, so explicit empty strings are kept. In
		/// both branches strings default to single quotes and numbers to nothing. For type 2 a date
		/// value v is wrapped as Convert(datetime, 'v', 121); for other types it is wrapped in
		/// single quotes.
		/// </summary>
		private void CorrectPrefixAndSufix()
		{
			// Sistema il prefix per SQLServer su Oracle

			if(ConnectionType == 2)		// Oracle
			{
				if(StringPrefix == null)
					StringPrefix = "'";

				if(StringSufix == null)
					StringSufix = "'";

				if(NumberPrefix == null)
					NumberPrefix = "";

				if(NumberSufix == null)
					NumberSufix = "";

				if(DatePrefix == null)
					DatePrefix = "Convert(datetime, '";

				if(DateSufix == null)
					DateSufix = "', 121)";
			}
			else
			{
				if(StringPrefix == null)
					StringPrefix = "'";

				if(StringSufix == null)
					StringSufix = "'";

				if(NumberPrefix == null)
					NumberPrefix = "";

				if(NumberSufix == null)
					NumberSufix = "";

				if(DatePrefix == null)
					DatePrefix = "'";

				if(DateSufix == null)
					DateSufix = "'";
			}
		}

		/// <summary>
		/// Substitutes the {USER} and {PASSWORD} placeholders in Server, and null credentials
		/// become empty text.
		/// </summary>
		internal string CreateConnectionString()
		{
			return
				Server.Replace("{USER}", (User ?? String.Empty)).
				Replace("{PASSWORD}", (Password ?? String.Empty));
		}

		/// <summary>
		/// Reattaches the security part that ReadConnection removed, but with {REPOSITORY} already
		/// expanded.
		/// </summary>
		internal string CreateSecureConnectionString()
		{
			string secure = CreateConnectionString();

			if(!string.IsNullOrEmpty(Security))
				secure += SECURITY_PREAMBLE + Security;

			return secure;
		}

		/// <summary>
		/// Splits Server on '=', ';' and parentheses. For types 2 and 3 it takes the token after
		/// each known key, matched case-sensitively, so server=srv1;database=sales yields
		/// SRV1\SALES. For type 8 with more than five tokens, the first token is the server and the
		/// second and third form the name. The description needs both a server and a
		/// SecureConnectionString; otherwise the ConnectOff text is returned.
		/// </summary>
		internal string CreateConnectionDescription()
		{
			int i;
			string[] strNameValue = Server?.Split(new char[] { '=', ';', '(', ')' });
			string strServer = string.Empty;
			string strName = string.Empty;

			switch(ConnectionType)
			{
				case 2:		// Oracle
				case 3:
				{
					for(i = 0; i < strNameValue.Length; i++)
					{
						switch(strNameValue[i])
						{
							case "HOST": strServer = strNameValue[++i]; break;
							case "SERVICE_NAME": strName = strNameValue[++i]; break;
							case "server": strServer = strNameValue[++i]; break;
							case "database": strName = strNameValue[++i]; break;
							case "DSN": strServer = strNameValue[++i]; break;
							case "DBQ": strServer = strNameValue[++i]; break;
						}
					}

					break;
				}
				case 8:		// ODBC \\ sql2008
				{
					if(strNameValue.Length > 5)
					{
						strServer = strNameValue[0];
						strName = strNameValue[1] + "\\" + strNameValue[2];
					}

					break;
				}
			}

			Assembly exe = Assembly.GetExecutingAssembly();
			return
				!string.IsNullOrEmpty(strServer) &&
				!string.IsNullOrEmpty(SecureConnectionString) ?
				Text.GetLocal(exe, "ConnectDesc") +
				strServer.ToUpper() +
				(string.IsNullOrEmpty(strName) ? string.Empty : "\\" + strName.ToUpper()) :
				Text.GetLocal(exe, "ConnectOff");
		}

		/// <summary>
		/// Copies every field. Strings are immutable, so editing the copy leaves the original
		/// unchanged.
		/// </summary>
		internal ConnectionConfig Clone()
		{
			return new ConnectionConfig()
			{
				ConnectionType = ConnectionType,
				DatePrefix = DatePrefix,
				DateSufix = DateSufix,
				Key = Key,
				Name = Name,
				NumberPrefix = NumberPrefix,
				NumberSufix = NumberSufix,
				Password = Password,
				SecureConnectionString = SecureConnectionString,
				Security = Security,
				Server = Server,
				StringPrefix = StringPrefix,
				StringSufix = StringSufix,
				UnsecureFlag = UnsecureFlag,
				User = User
			};
		}

		/// <summary>
		/// Encrypted text is CRYPT_PREAMBLE, then four random salt letters, then Base64 ciphertext.
		/// The key is the SHA-256 hash of KEY_PREAMBLE plus those letters, so Decrypt can rebuild
		/// it from the text alone.
		/// </summary>
		internal class Cipher
		{
			private const string KEY_PREAMBLE = "lEcH";
			private const string CRYPT_PREAMBLE = "}}cR";

			/// <summary>
			/// Padding turns a three-byte input into one 16-byte block, which gives 24 Base64
			/// characters and a 32-character result.
			/// </summary>
			internal static string Encrypt(string plainText)
			{
				var random = new Random(DateTime.UtcNow.Millisecond);

				string saltValue =		// Perturba la funzione SHA256
					new string(new char[] {
						(char)random.Next('A', 'Z'),
						(char)random.Next('A', 'Z'),
						(char)random.Next('A', 'Z'),
						(char)random.Next('A', 'Z') });

				byte[] saltKey = Encoding.UTF8.GetBytes(KEY_PREAMBLE + saltValue);
				byte[] key = SHA256.Create().ComputeHash(saltKey);

				return
					CRYPT_PREAMBLE + saltValue +
					Convert.ToBase64String(
					Crypt(Encoding.UTF8.GetBytes(plainText), key, true));
			}

			internal static string Decrypt(string encryptedText)
			{
				if(string.IsNullOrEmpty(encryptedText) || !encryptedText.StartsWith(CRYPT_PREAMBLE, StringComparison.Ordinal))
					return encryptedText;

				// The ciphertext starts after the preamble and salt at index 8, and the salt is
				// characters 4 to 7.
				byte[] crypt = Convert.FromBase64String(encryptedText.Substring(CRYPT_PREAMBLE.Length + 4));
				byte[] saltKey = Encoding.UTF8.GetBytes(KEY_PREAMBLE + encryptedText.Substring(4, 4));
				byte[] key = SHA256.Create().ComputeHash(saltKey);

				return Encoding.UTF8.GetString(Crypt(crypt, key, false));
			}

			/// <summary>
			/// Derives a 256-bit AES key and then a 128-bit IV from one PBKDF2 stream, so the order
			/// of the two GetBytes calls matters. The iteration count is the last hash byte, from 1
			/// to 255; for example, 0x2A gives 42. Closing the CryptoStream flushes the final
			/// padded block before the buffer is read.
			/// </summary>
			private static byte[] Crypt(byte[] bytesToBeDecrypted, byte[] passwordBytes, bool encrypt)
			{
				byte[] salt = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

				using(var ms = new MemoryStream())
				using(var aes = new RijndaelManaged())
				{
					// A zero last byte would give no iterations, so it counts as one.
					var key = new Rfc2898DeriveBytes(passwordBytes, salt, Math.Max(1, (int)passwordBytes[passwordBytes.Length - 1]));

					aes.KeySize = 256;
					aes.BlockSize = 128;
					aes.Key = key.GetBytes(aes.KeySize / 8);
					aes.IV = key.GetBytes(aes.BlockSize / 8);
					aes.Mode = CipherMode.CBC;

					var cs = new CryptoStream(
						ms,
						encrypt ?
						aes.CreateEncryptor() :
						aes.CreateDecryptor(),
						CryptoStreamMode.Write);

					cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
					cs.Close();

					return ms.ToArray();
				}
			}
		}
	}
}
