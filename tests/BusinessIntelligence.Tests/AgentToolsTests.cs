using System.IO;
using GiftBox.Agent.Tools;
using Xunit;

namespace BusinessIntelligence.Tests
{
    public class AgentToolsTests
    {
        [Fact]
        public void CopyOfATreeWithALockedFileInASubfolderFails()
        {
            string source = TestFolders.NewRecordFolder();
            Directory.CreateDirectory(source + "sub");
            File.WriteAllText(source + "top.abi", "top");
            File.WriteAllText(source + "sub/locked.abi", "locked");
            string target = TestFolders.NewRecordFolder();

            using (File.Open(source + "sub/locked.abi", FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.False(CopyDirectory.Copy(source, target));
            }
            Assert.Equal("top", File.ReadAllText(target + "top.abi"));
        }
    }
}
