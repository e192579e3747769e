/*
 * Hashes a trimmed string with SHA-256 into a 64-character uppercase hex string, and turns hex
 * strings back into byte arrays. The SHA256 instance is replaced on each hash and released in
 * Dispose.
 */
using System;
using System.Security.Cryptography;
using System.Text;


namespace BusinessIntelligenceDesktopRecorder
{
	public class ShaComputeHash : IDisposable
	{
		private string _outHash = string.Empty;
		private SHA256 _sha256;

		public string ComputeHash(string hashSource)
		{
			if (string.IsNullOrEmpty(hashSource))
			{
				return string.Empty;
			}

			try
			{
				string trimStr = hashSource.Trim();
				byte[] plainTextBytes = Encoding.UTF8.GetBytes(trimStr);
				_sha256?.Dispose();
				_sha256 = SHA256.Create();
				string hashStr = (BitConverter.ToString(_sha256.ComputeHash(plainTextBytes)));

				_outHash = hashStr.Replace("-", "");
			}
			catch (Exception)
			{
				_outHash = string.Empty;
			}

			return _outHash;
		}

		/// <summary>
		/// Reads two characters per byte: "0aFF" gives {0x0A, 0xFF}. An odd length or a non-hex
		/// character throws inside the loop and yields null.
		/// </summary>
		public byte[] HexStringToByteArray(string hexSource)
		{
			if (string.IsNullOrEmpty(hexSource))
			{
				return null;
			}

			try
			{
				int numberChars = hexSource.Length;
				byte[] bytes = new byte[numberChars / 2];
				for (int i = 0; i < numberChars; i += 2)
				{
					bytes[i / 2] = Convert.ToByte(hexSource.Substring(i, 2), 16);
				}
				return bytes;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public void Dispose()
		{
			_sha256?.Dispose();
			GC.SuppressFinalize(this);
		}
	}
}
