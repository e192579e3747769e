// Stand-in for the .NET Framework's System.Security.Cryptography.SHA512Cng, which .NET 10 lacks:
// a SHA512 that hands its work on to SHA512.Create(). Compiled into the uploader.
namespace System.Security.Cryptography
{
    internal sealed class SHA512Cng : SHA512
    {
        private readonly SHA512 _sha512 = SHA512.Create();

        public override void Initialize()
        {
            _sha512.Initialize();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            _sha512.TransformBlock(array, ibStart, cbSize, null, 0);
        }

        protected override byte[] HashFinal()
        {
            _sha512.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return _sha512.Hash;
        }
    }
}
