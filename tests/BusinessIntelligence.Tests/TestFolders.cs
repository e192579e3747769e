using System;
using System.IO;
using Xunit;

// The recorder and the controllers are process-wide singletons: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BusinessIntelligence.Tests
{
    static class TestFolders
    {
        public const string SerialNumber = "TESTSERIAL0123456789";

        /// <summary>
        /// A new empty folder, with the trailing '/' that the recorder's file names need here.
        /// </summary>
        public static string NewRecordFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "bi-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder + "/";
        }
    }
}
