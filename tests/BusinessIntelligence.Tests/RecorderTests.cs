using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BusinessIntelligenceDesktopRecorder;
using BusinessIntelligenceUploader;
using Xunit;

namespace BusinessIntelligence.Tests
{
    public class RecorderTests
    {
        private static BusinessIntelligenceAdapter Adapter => BusinessIntelligenceAdapter.Context;

        private static Dictionary<string, GiftBoxAccountEvents> ReadBack(string file)
        {
            var parser = new SemanticsStatistics(new List<string> { file }, TestFolders.SerialNumber);
            parser.ParserAndStatistics(file);
            return parser.GetStatisticsData();
        }

        private static int CountOf(GiftBoxAccountEvents account, USER_BEHAVIOR action, BusinessIntelligenceUploader.USER_VIEW_PAGES page)
        {
            return account.Client_Events.Single(e => e.EventAction == action && e.EventPage == page).EventCount;
        }

        private static void RecordClick(Recorder recorder)
        {
            recorder.RecordCustomizeEvent("home", BIDefaultApp.GiftBox.ID, USER_BI_BEHAVIOR.Click,
                BusinessIntelligenceDesktopRecorder.USER_VIEW_PAGES.Store_Homepage, BusinessIntelligenceDesktopRecorder.APP_SUBJECTS.Giftbox_UWP);
        }

        [Fact]
        public async Task HitsRecordedBackToBackAllLandInOrderInTheClosedFile()
        {
            string folder = TestFolders.NewRecordFolder();
            Recorder recorder = Adapter.CreateRecorder("back-to-back", "alice", TestFolders.SerialNumber, folder);
            Assert.Same(recorder, Adapter.CreateRecorder("back-to-back", "alice", TestFolders.SerialNumber, folder));

            for (int i = 0; i < 5; i++)
            {
                RecordClick(recorder);
            }
            recorder.RecordCustomizeId("bob");
            recorder.RecordCustomizePageView("home", BusinessIntelligenceDesktopRecorder.USER_VIEW_PAGES.Store_Homepage, BusinessIntelligenceDesktopRecorder.APP_SUBJECTS.Giftbox_UWP);
            recorder.RecordCustomizePageView("home", BusinessIntelligenceDesktopRecorder.USER_VIEW_PAGES.Carousel, BusinessIntelligenceDesktopRecorder.APP_SUBJECTS.Giftbox_UWP);
            await recorder.RecordCustomizeEventAsync("home", BIDefaultApp.GiftBox.ID, USER_BI_BEHAVIOR.Click,
                BusinessIntelligenceDesktopRecorder.USER_VIEW_PAGES.Store_Homepage, BusinessIntelligenceDesktopRecorder.APP_SUBJECTS.Giftbox_UWP);
            await recorder.CloseAsync();

            Assert.Empty(Directory.GetFiles(folder, "*.rcd"));
            var accounts = ReadBack(Assert.Single(Directory.GetFiles(folder, "*.abi")));
            Assert.Equal(new[] { "alice", "bob" }, accounts.Keys.OrderBy(k => k));
            Assert.Equal(5, CountOf(accounts["alice"], USER_BEHAVIOR.Click, BusinessIntelligenceUploader.USER_VIEW_PAGES.Store_Homepage));
            Assert.Single(accounts["alice"].Client_Events);
            Assert.Equal(1, CountOf(accounts["bob"], USER_BEHAVIOR.Click, BusinessIntelligenceUploader.USER_VIEW_PAGES.Store_Homepage));
            Assert.Equal(0, CountOf(accounts["bob"], USER_BEHAVIOR.Timing, BusinessIntelligenceUploader.USER_VIEW_PAGES.Store_Homepage));
        }

        [Fact]
        public async Task ForcedPageTimeOnAnAsyncIdChangeLandsUnderTheFirstAccount()
        {
            string folder = TestFolders.NewRecordFolder();
            Recorder recorder = Adapter.CreateRecorder("async-id", "paula", TestFolders.SerialNumber, folder);
            recorder.RecordCustomizePageView("home", BusinessIntelligenceDesktopRecorder.USER_VIEW_PAGES.Carousel, BusinessIntelligenceDesktopRecorder.APP_SUBJECTS.Giftbox_UWP);
            await recorder.RecordCustomizeIdAsync("quinn", true);
            await recorder.CloseAsync();

            var accounts = ReadBack(Assert.Single(Directory.GetFiles(folder, "*.abi")));
            Assert.Equal(USER_BEHAVIOR.Timing, Assert.Single(accounts["paula"].Client_Events, e => e.EventPage == BusinessIntelligenceUploader.USER_VIEW_PAGES.Carousel).EventAction);
        }

        [Fact]
        public async Task EmptyLocationTurnsRecordingOff()
        {
            string folder = TestFolders.NewRecordFolder();
            await Adapter.CreateRecorder("recording-on", "erin", TestFolders.SerialNumber, folder).CloseAsync();
            string completed = Assert.Single(Directory.GetFiles(folder, "*.abi"));

            Recorder recorder = Adapter.CreateRecorder("recording-off", "erin", TestFolders.SerialNumber, "");
            RecordClick(recorder);
            recorder.RecordCustomizeId("frank");
            await recorder.CloseAsync();

            Assert.False(Adapter.IsEnable);
            Assert.Equal(new[] { completed }, Directory.GetFiles(folder, "*.abi"));
            Assert.Empty(ReadBack(completed)["erin"].Client_Events);
            Assert.All(Directory.GetFiles(folder, "*.rcd"), file => Assert.Equal(0, new FileInfo(file).Length));
        }

        [Fact]
        public async Task CloseRecorderCompletesTheFileAndResumeBeginsANewOne()
        {
            string folder = TestFolders.NewRecordFolder();
            Recorder recorder = Adapter.CreateRecorder("close-and-resume", "dave", TestFolders.SerialNumber, folder);
            RecordClick(recorder);
            Thread.Sleep(1100); // the write lands, and the next file's name (to the second) differs
            Adapter.CloseRecorder(recorder);
            Assert.Single(Directory.GetFiles(folder, "*.abi"));

            recorder.Resume();
            RecordClick(recorder);
            await recorder.CloseAsync();

            string[] completed = Directory.GetFiles(folder, "*.abi");
            Assert.Equal(2, completed.Length);
            Assert.All(completed, file => Assert.Equal(1, CountOf(ReadBack(file)["dave"], USER_BEHAVIOR.Click, BusinessIntelligenceUploader.USER_VIEW_PAGES.Store_Homepage)));
        }

        [Fact]
        public async Task AnHourAfterAFileBeginsThePageTimeCompletesItAndTheNextFileBegins()
        {
            string folder = TestFolders.NewRecordFolder();
            Recorder recorder = Adapter.CreateRecorder("hourly", "carol", TestFolders.SerialNumber, folder);
            recorder.RecordCustomizePageView("home", BusinessIntelligenceDesktopRecorder.USER_VIEW_PAGES.Store_Homepage, BusinessIntelligenceDesktopRecorder.APP_SUBJECTS.Giftbox_UWP);
            string endedFile = folder + Adapter.CurrentRecordName.Replace(".rcd", ".abi");
            Thread.Sleep(1100); // the next file's name, to the second, differs

            // The hour's timer is not waited for: its handler is called as the timer calls it.
            typeof(RecordIOManeger).GetMethod("TimerExpireHandler", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Adapter, new object[] { null });
            for (int wait = 0; wait < 50 && !File.Exists(endedFile); wait++)
            {
                await Task.Delay(100);
            }

            var ended = ReadBack(endedFile);
            Assert.Equal(new[] { "carol" }, ended.Keys);
            Assert.Equal(USER_BEHAVIOR.Timing, Assert.Single(ended["carol"].Client_Events).EventAction);
            string nextFile = folder + Adapter.CurrentRecordName;
            Assert.NotEqual(endedFile, nextFile.Replace(".rcd", ".abi"));
            Assert.Equal(new[] { "carol" }, ReadBack(nextFile).Keys);
            await recorder.CloseAsync();
        }
    }
}
