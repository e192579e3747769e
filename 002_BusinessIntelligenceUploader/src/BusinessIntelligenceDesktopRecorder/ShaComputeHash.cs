using System;
using System.Security.Cryptography;
using System.Text;

namespace BusinessIntelligenceDesktopRecorder
{
    public class ShaComputeHash : IDisposable
    {
        string _outHash = string.Empty;
        SHA256 _sha256;
        public string ComputeHash(string hashSource)
        {
            if (string.IsNullOrEmpty(hashSource))
                return string.Empty;

            try
            {

                var source = hashSource.Trim();
                byte[] bytesHashSource = Encoding.UTF8.GetBytes(source);
                _sha256 = SHA256.Create();
                var _temp = BitConverter.ToString(_sha256.ComputeHash(bytesHashSource));
                _outHash = _temp.Replace("-", "");
            }
            catch (Exception )
            {
                _outHash = string.Empty;
            }
            return _outHash;
        }
        public byte[] HexStringToByteArray(string hexSource)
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
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
