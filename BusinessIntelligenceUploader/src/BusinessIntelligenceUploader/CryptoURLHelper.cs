namespace BusinessIntelligenceUploader
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Decrypts stored endpoint strings with AES, deriving both the key and the IV from a
    /// caller-supplied header.
    /// </summary>
    internal sealed class CryptoURLHelper : IDisposable
        {
        /// <summary>
        /// Returns an empty string on any failure, such as invalid Base64, a null header or a wrong
        /// key, so callers must check for an empty URL.
        /// </summary>
        public string GetCode(string source, byte[] InitHeader)
        {
            var decrypted = string.Empty;
            try
            {
                byte[] bytes = Convert.FromBase64String(source);
                // The header is reversed here and again in GenerateKeyIV, so the two reversals
                // cancel out and the header's original byte order is used.
                var IV = InitHeader.Reverse().ToArray();
                var decryptedBytes = AESDecrypt(bytes, IV);
                decrypted = Encoding.UTF8.GetString(decryptedBytes);
            }
            catch
            {
            }
            return decrypted;
        }

        private string CreateCode(string url, byte[] InitHeader)
        {
            var encrypted = string.Empty;
            try
            {
                var data = Encoding.UTF8.GetBytes(url);
                encrypted = Convert.ToBase64String(AESEncrypt(data, InitHeader.Reverse().ToArray()));
            }
            catch
            {
            }
            return encrypted;
        }

        private byte[] AESEncrypt(byte[] source, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                // NOTE: Correct key size is 32bytes
                var aesKey = new byte[32];
                var aesIV = new byte[16];

                GenerateKeyIV(key, aesKey, aesIV);

                using (ICryptoTransform cryptoTransform = aes.CreateEncryptor(aesKey, aesIV))
                {
                    return PerformCryptography(cryptoTransform, source);
                }
            }
        }

        private byte[] AESDecrypt(byte[] encrypted, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                // NOTE: Correct key size is 32bytes
                var aesKey = new byte[32];
                var aesIV = new byte[16];

                GenerateKeyIV(key, aesKey, aesIV);
                
                using (ICryptoTransform cryptoTransform = aes.CreateDecryptor(aesKey, aesIV))
                {
                    return PerformCryptography(cryptoTransform, encrypted);
                }
            }
        }

        /// <summary>
        /// The IV is the first 16 bytes of the key material; shorter input repeats cyclically, so 3
        /// bytes a,b,c give a,b,c,a,b,c,… An empty array throws on the modulo.
        /// </summary>
        private void GenerateKeyIV(byte[] key, byte[] aesKey, byte[] aesIV)
        {
            var shaKey = key.Reverse().ToArray();

            //Create IV Array by 16 Bytes
            if (shaKey.Length >= 16)
            {
                Array.Copy(shaKey, aesIV, 16);
            }
            else
            {
                for (int i = 0; i < 16; i++)
                {
                    aesIV[i] = shaKey[i % shaKey.Length];
                }
            }

            //Put bits of IV Array to Aes Key Array
            Array.Copy(aesIV, aesKey, 16);
            // Copies the IV again at offset 15, so key bytes 15 to 30 equal the IV and byte 31
            // stays zero; byte 15 is overwritten by the IV's first byte.
            Array.Copy(aesIV, 0, aesKey, 15, 16);
        }

        private byte[] PerformCryptography(ICryptoTransform cryptoTransform, byte[] data)
        {
            byte[] cryptograph = null;
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    using (CryptoStream cs = new CryptoStream(ms, cryptoTransform, CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                        cs.FlushFinalBlock();
                        cryptograph = ms.ToArray();
                    }

                    return cryptograph;
                }
                catch (Exception)
                {
                    // On a padding or key error this returns null, which makes the caller's UTF8
                    // decode throw, caught there.
                    return cryptograph;
                }
            }
        }

        public byte[] ComputeHash(byte[] source, string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            var combined = new List<byte>();
            combined.AddRange(keyBytes);
            // A length byte taken modulo 256 sits between the key and the data, so 300 total bytes
            // give 44.
            combined.Add((byte)((source.Length + keyBytes.Length) % 256));
            combined.AddRange(source);

            using (var hashAlg = new SHA512Cng())
            {
                return hashAlg.ComputeHash(combined.ToArray());
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
