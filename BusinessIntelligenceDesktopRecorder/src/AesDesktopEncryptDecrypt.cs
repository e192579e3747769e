/*
 * Encrypts strings to Base64 text and decrypts them back with AES, using a 32-byte key and a
 * 16-byte IV derived from the serial number given to the constructor. Encrypt and Decrypt each
 * rebuild the key through GenerateInternalKeyAndIV, which also sets the shared IV field, so the IV
 * is read only after that call. Any failure yields an empty string instead of an exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BusinessIntelligenceDesktopRecorder
{
	sealed class AesDesktopEncryptDecrypt : IDisposable
	{
		private byte[] _sKey;
		/// <summary>
		/// Written by every GenerateInternalKeyAndIV call; Encrypt runs on a thread-pool task, so
		/// concurrent calls share this field.
		/// </summary>
		private byte[] IV;
		private readonly int keyLength = 16;//128 bit / 8 = 16 bytes

		public AesDesktopEncryptDecrypt(string serialNumber)
		{
			_sKey = Encoding.UTF8.GetBytes(serialNumber);
		}

		public Task<string> Encrypt(string source)
		{
			return Task.Run(() =>
			{
				if (string.IsNullOrEmpty(source))
				{
					return "";
				}

				try
				{
					using (var aesCrypto = new AesCryptoServiceProvider())
					{
						aesCrypto.Padding = PaddingMode.PKCS7;
						aesCrypto.Key = GenerateInternalKeyAndIV();
						aesCrypto.IV = IV;

						using (var encryptor = aesCrypto.CreateEncryptor(aesCrypto.Key, aesCrypto.IV))
						{
							var encoded = Encoding.UTF8.GetBytes(source);
							var result = encryptor.TransformFinalBlock(encoded, 0, encoded.Length);

							// The trailing space and CRLF are whitespace, which
							// Convert.FromBase64String skips, so Decrypt accepts this output
							// unchanged.
							return Convert.ToBase64String(result) + " \r\n";
						}
					}
				}
				catch (Exception e)
				{
				}

				return "";
			});
		}

		public string Decrypt(string source)
		{
			if (string.IsNullOrEmpty(source))
			{
				return "";
			}

			string decrypt_text = "";

			try
			{
				using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
				{
					aes.Padding = PaddingMode.PKCS7;
					aes.Key = GenerateInternalKeyAndIV();
					aes.IV = IV;

					using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
					{
						using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(source)))
						{
							using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
							{
								using (StreamReader sr = new StreamReader(cs))
								{
									decrypt_text = sr.ReadToEnd();
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				decrypt_text = "";
			}

			return decrypt_text;
		}


		private byte[] GenerateInternalKeyAndIV()
		{
			IV = new byte[keyLength];

			byte[] key256Source = new byte[keyLength * 2];

			if (_sKey.Length >= keyLength)
			{
				Array.Copy(_sKey, IV, keyLength);
			}
			else
			{
				// A serial shorter than 16 bytes is repeated: "abc" gives "abcabcabcabcabca". An
				// empty serial throws DivideByZeroException here, which Encrypt and Decrypt catch
				// and turn into "".
				for (int index = 0; index < keyLength; index++)
				{
					IV[index] = _sKey[index % _sKey.Length];
				}
			}

			Array.Copy(IV, key256Source, keyLength);
			// The second copy starts at index 15 and overwrites the first copy's last byte, so the
			// key is IV[0..14], then IV[0..15], then one zero byte.
			Array.Copy(IV, 0, key256Source, keyLength - 1, keyLength);

			return key256Source;
		}

		public void Dispose()
		{
			GC.SuppressFinalize(this);
		}
	}
}
