using BusinessIntelligenceDesktopRecorder;
using Xunit;

namespace BusinessIntelligence.Tests
{
    public class ShaComputeHashTests
    {
        [Fact]
        public void ComputeHashGivesUpperCaseHexOfTrimmedText()
        {
            using (var sha = new ShaComputeHash())
            {
                Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", sha.ComputeHash("  abc "));
                Assert.Equal(string.Empty, sha.ComputeHash(""));
                Assert.Equal(new byte[] { 0xBA, 0x78, 0x16 }, sha.HexStringToByteArray("BA7816"));
            }
        }
    }
}
