using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BusinessIntelligenceDesktopRecorder;
using BusinessIntelligenceUploader;
using Xunit;
using APP_SUBJECTS = BusinessIntelligenceDesktopRecorder.APP_SUBJECTS;
using USER_VIEW_PAGES = BusinessIntelligenceDesktopRecorder.USER_VIEW_PAGES;

namespace BusinessIntelligence.Tests
{
    /// <summary>
    /// Uploads through BusinessIntelligenceController.Context to the stand-in server, started on a
    /// loopback port and named by the setting BI_SERVER_URL.
    /// </summary>
    public class UploaderTests : IDisposable
    {
        private readonly HttpListener _server = new HttpListener();
        private readonly ConcurrentQueue<GiftBoxClientReportData> _reports = new ConcurrentQueue<GiftBoxClientReportData>();
        private readonly BusinessIntelligenceController _controller = BusinessIntelligenceController.Context;

        public UploaderTests()
        {
            // Windows always sets it; PlatformInfoProvider.GetUserAgent reads it.
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
            string url = "http://127.0.0.1:" + FreePort() + "/";
            _server.Prefixes.Add(url);
            _server.Start();
            new Thread(() => BIServer.Program.Serve(_server, _reports.Enqueue)) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("BI_SERVER_URL", url);
            _controller.Win32Source = null;
            _controller.EnableDebugMode = false;
        }

        public void Dispose()
        {
            _server.Close();
            Environment.SetEnvironmentVariable("BI_SERVER_URL", null);
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void ChangePage(Recorder recorder, USER_VIEW_PAGES page)
        {
            recorder.RecordCustomizePageView("home", page, APP_SUBJECTS.Giftbox_UWP);
        }

        /// <summary>
        /// Records one file for the account: two clicks, and page views of 2 s and 0 s on the
        /// home page with 0 s on the carousel between them.
        /// </summary>
        private static async Task<string> RecordFile(string account)
        {
            string folder = TestFolders.NewRecordFolder();
            Recorder recorder = BusinessIntelligenceAdapter.Context.CreateRecorder("upload-" + Guid.NewGuid(), account, TestFolders.SerialNumber, folder);
            recorder.RecordCustomizeEvent("home", BIDefaultApp.GiftBox.ID, USER_BI_BEHAVIOR.Click, USER_VIEW_PAGES.Store_Homepage, APP_SUBJECTS.Giftbox_UWP);
            recorder.RecordCustomizeEvent("home", BIDefaultApp.GiftBox.ID, USER_BI_BEHAVIOR.Click, USER_VIEW_PAGES.Store_Homepage, APP_SUBJECTS.Giftbox_UWP);
            ChangePage(recorder, USER_VIEW_PAGES.Store_Homepage);
            Thread.Sleep(1600);
            ChangePage(recorder, USER_VIEW_PAGES.Carousel);
            ChangePage(recorder, USER_VIEW_PAGES.Store_Homepage);
            ChangePage(recorder, USER_VIEW_PAGES.Carousel);
            await recorder.CloseAsync();
            return Assert.Single(Directory.GetFiles(folder, "*.abi"));
        }

        private void AssertUploadedOnce(string file, string account)
        {
            Assert.False(File.Exists(file));
            GiftBoxAccountEvents events = Assert.Single(Assert.Single(_reports).Client_AccountEvents);
            Assert.Equal(account, events.BRIVERIA_CUS_ID);
            Assert.Equal(3, events.Client_Events.Count);
            Assert.Equal(2, events.Client_Events.Single(e => e.EventAction == USER_BEHAVIOR.Click).EventCount);
            Assert.Equal(2, events.Client_Events.Single(e => e.EventAction == USER_BEHAVIOR.Timing && e.EventPage == BusinessIntelligenceUploader.USER_VIEW_PAGES.Store_Homepage).EventCount);
        }

        private BIManagerStatus Upload(Func<Task<BIManagerStatus>> start, string source, string key = TestFolders.SerialNumber)
        {
            _controller.Source = source;
            _controller.UnBoxingKey = key;
            return start().GetAwaiter().GetResult();
        }

        [Fact]
        public async Task BatchUploadSendsOneReportWithPerAccountCountsAndDeletesTheFile()
        {
            string file = await RecordFile("alice");

            Assert.Equal(BIManagerStatus.Success, Upload(_controller.StartBatchTaskListAsync, Path.GetDirectoryName(file)));

            AssertUploadedOnce(file, "alice");
        }

        [Fact]
        public async Task TaskListAndHttpUploadSendTheSameReport()
        {
            string first = await RecordFile("bob");
            // A run whose tasks fail (no key) keeps the file, and leaves nothing that fails the next run.
            Assert.Equal(BIManagerStatus.Fail, Upload(_controller.StartTaskListAsync, Path.GetDirectoryName(first), null));
            Assert.True(File.Exists(first));
            Assert.Equal(BIManagerStatus.Success, Upload(_controller.StartTaskListAsync, Path.GetDirectoryName(first)));
            AssertUploadedOnce(first, "bob");

            _reports.Clear();
            string second = await RecordFile("bob");
            Assert.Equal(BIManagerStatus.Success, Upload(_controller.StartHttpUploadAsync, Path.GetDirectoryName(second)));
            AssertUploadedOnce(second, "bob");
        }

        [Fact]
        public async Task SeveralFilesParsedTogetherAreReportedOnceAndAllDeleted()
        {
            string first = await RecordFile("frank");
            string second = await RecordFile("frank");
            var parser = new SemanticsStatistics(new List<string> { first, second }, TestFolders.SerialNumber);
            parser.ParserAndStatistics();
            parser.UploadDataToServer(new ClientHttpUploader(_controller));

            Assert.False(File.Exists(first));
            Assert.False(File.Exists(second));
            GiftBoxAccountEvents events = Assert.Single(Assert.Single(_reports).Client_AccountEvents);
            Assert.Equal(4, events.Client_Events.Single(e => e.EventAction == USER_BEHAVIOR.Click).EventCount);
        }

        [Fact]
        public void EventsCompareWithNull()
        {
            GiftBoxClientEvent missing = null;
            Assert.True(missing == null);
            Assert.False(new GiftBoxClientEvent() == missing);
            Assert.True(missing != new GiftBoxClientEvent());
        }

        [Fact]
        public async Task FileStaysWhenTheServerCannotBeReached()
        {
            string file = await RecordFile("carol");
            Environment.SetEnvironmentVariable("BI_SERVER_URL", "http://127.0.0.1:" + FreePort() + "/");

            Assert.Equal(BIManagerStatus.Success, Upload(_controller.StartBatchTaskListAsync, Path.GetDirectoryName(file)));

            Assert.True(File.Exists(file));
        }

        [Fact]
        public async Task FileThatDoesNotDecryptWithTheKeyIsRemovedWithoutUpload()
        {
            string file = await RecordFile("dave");

            Upload(_controller.StartBatchTaskListAsync, Path.GetDirectoryName(file), "ANOTHER-SERIAL-NUMBER");

            Assert.False(File.Exists(file));
            Assert.Empty(_reports);
        }

        [Fact]
        public void FileOf30MiBIsDeletedWithoutUploadAndAnEmptyFolderIsInvalid()
        {
            string folder = TestFolders.NewRecordFolder();
            string file = folder + "big.abi";
            using (var stream = File.Create(file))
            {
                stream.SetLength(0x1e00000);
            }

            Assert.Equal(BIManagerStatus.InvalidParser, Upload(_controller.StartBatchTaskListAsync, folder));

            Assert.False(File.Exists(file));
            Assert.Empty(_reports);
        }

        [Fact]
        public async Task MissingOrEmptySourceGivesAFaultedTask()
        {
            string missing = Path.Combine(Path.GetTempPath(), "bi-tests", "missing-" + Guid.NewGuid());
            foreach (string source in new[] { missing, "" })
            {
                _controller.Source = source;
                await Assert.ThrowsAsync<DirectoryNotFoundException>(() => _controller.StartTaskListAsync());
                await Assert.ThrowsAsync<DirectoryNotFoundException>(() => _controller.StartHttpUploadAsync());
            }
        }

        [Fact]
        public async Task StartParsesWithTheDeviceIdAndUploadsNothing()
        {
            string file = await RecordFile("erin");
            _controller.DeviceId = TestFolders.SerialNumber;

            Assert.Equal(BIManagerStatus.Success, Upload(_controller.StartAsync, Path.GetDirectoryName(file)));

            Assert.True(File.Exists(file));
            Assert.Empty(_reports);
        }
    }
}
