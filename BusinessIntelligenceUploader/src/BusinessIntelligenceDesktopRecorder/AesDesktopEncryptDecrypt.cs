/*
 * Encrypts and decrypts strings with AES, using a key and IV built only from the serial-number
 * string passed to the constructor, or from a fixed built-in string when that is null or empty.
 * Encrypt and Decrypt both call GenerateInternalKeyAndIV before they read the IV field, because
 * that call refills the field and returns the 32-byte key. The same serial therefore always gives
 * the same key and IV, so text encrypted earlier can be decrypted later. Failures in either
 * direction are swallowed and come back as an empty string.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BusinessIntelligenceDesktopRecorder
{
    internal sealed class AesDesktopEncryptDecrypt : IDisposable
    {
        /// <summary>
        /// UTF-8 bytes of the serial. Only the first 16 bytes, or the bytes repeated up to 16,
        /// affect the derived key and IV.
        /// </summary>
        private byte[] _sKey;
        /// <summary>
        /// Overwritten by every GenerateInternalKeyAndIV call, so read it only after that call has
        /// run.
        /// </summary>
        private byte[] IV;
        private readonly int keyLength = 16;
        public AesDesktopEncryptDecrypt(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                this._sKey = Encoding.UTF8.GetBytes(
                    "YOUR_DEFAULT_ENCRYPTION_KEY_PLACEHOLDER");
            }
            else
            {
                this._sKey = Encoding.UTF8.GetBytes(serialNumber);
            }
        }

        public Task<string> Encrypt(string source)
        {
            // Runs on the thread pool. A null or empty input, or any exception, completes the task
            // with an empty string.
            return Task.Run(() =>
            {
                if (string.IsNullOrEmpty(source)) return "";
                try
                {
                    using (var aesCryptoPro = new AesCryptoServiceProvider())
                    {
                        aesCryptoPro.Padding = PaddingMode.PKCS7;
                        aesCryptoPro.Key = GenerateInternalKeyAndIV();
                        aesCryptoPro.IV = this.IV;
                        using (ICryptoTransform encryptor = aesCryptoPro.CreateEncryptor(aesCryptoPro.Key, aesCryptoPro.IV))
                        {
                            byte[] sourceString = Encoding.UTF8.GetBytes(source);

                            // The Base64 ciphertext is followed by a space and CRLF, so Decrypt
                            // receives that trailing text along with the Base64.
                            return Convert.ToBase64String(encryptor.TransformFinalBlock(sourceString, 0, sourceString.Length)) + " \r\n";
                        }
                    }
                }
                catch (Exception)
                {
                }
                return "";
            });
        }

        public string Decrypt(string source)
        {
            if (string.IsNullOrEmpty(source)) return "";
            string _retStr = "";
            try
            {
                using (var aesCryptoPro = new AesCryptoServiceProvider())
                {
                    aesCryptoPro.Padding = PaddingMode.PKCS7;
                    aesCryptoPro.Key = GenerateInternalKeyAndIV();
                    aesCryptoPro.IV = this.IV;

                    using (ICryptoTransform decryptor = aesCryptoPro.CreateDecryptor(aesCryptoPro.Key, aesCryptoPro.IV))
                    {
                        // Malformed Base64, or a padding mismatch when the key differs, throws
                        // here and ends as an empty result.
                        using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(source)))
                        {
                            using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                            {
                                // StreamReader reads UTF-8 by default, which matches the
                                // Encoding.UTF8 used by Encrypt.
                                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                                {
                                    _retStr = srDecrypt.ReadToEnd();                                    
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception )
            {
                _retStr = "";
            }
            return _retStr;
        }


        /// <summary>
        /// Fills IV from the first 16 key bytes, or cycles shorter keys. For example, a 4-byte
        /// serial "AB12" gives IV "AB12AB12AB12AB12".
        /// </summary>
        private byte[] GenerateInternalKeyAndIV()
        {
            IV = new byte[this.keyLength];
            byte[] rslt = new byte[this.keyLength * 2];
            if (this._sKey.Length >= this.keyLength)
            {
                Array.Copy(_sKey, IV, this.keyLength);
            }
            else
            {
                for(int i= 0; i < this.keyLength; i++)
                {
                    IV[i] = this._sKey[i % this._sKey.Length];
                }
            }

            //
            // Use a 32 bytes value as key, built from the IV bytes.
            //
            Array.Copy(IV, rslt, this.keyLength);
            // This copy starts at offset 15, so rslt[15] is overwritten with IV[0] and rslt[31]
            // stays zero. Existing ciphertext depends on this exact layout.
            Array.Copy(IV, 0, rslt, (this.keyLength - 1), this.keyLength);
            return rslt;
        }

        /// <summary>
        /// Two hex digits make one byte, so "0aFF" gives {0x0A, 0xFF}. Null or empty input returns
        /// null. With an odd length the last Substring throws, which also returns null.
        /// </summary>
        private byte[] HexStringToByteArray(string hexSource)
        {
            if (string.IsNullOrEmpty(hexSource))
                return null;

            byte[] _bArray = new byte[hexSource.Length / 2];
            try
            {
                for (int index = 0; index < hexSource.Length; index += 2)
                    _bArray[index / 2] = Convert.ToByte(hexSource.Substring(index, 2), 16);
            }
            catch (Exception )
            {
                return null;
            }
            return _bArray;
        }
        /// <summary>
        /// Only suppresses finalization. The class holds no disposable fields; each AES provider is
        /// disposed inside Encrypt and Decrypt.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
