// The libraries' one short example: records a few hits into the folder given as the argument,
// closes the recorder, then uploads that folder.
namespace BusinessIntelligenceExample
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using BusinessIntelligenceDesktopRecorder;
    using BusinessIntelligenceUploader;
    using APP_SUBJECTS = BusinessIntelligenceDesktopRecorder.APP_SUBJECTS;
    using USER_VIEW_PAGES = BusinessIntelligenceDesktopRecorder.USER_VIEW_PAGES;

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // The serial number is the key the records are encrypted with.
            const string serialNumber = "EXAMPLE-SERIAL-0001";
            // The recorder's file names begin with '\', so the folder ends with '/'.
            string folder = Path.TrimEndingDirectorySeparator(args[0]) + "/";
            Directory.CreateDirectory(folder);

            Recorder recorder = BusinessIntelligenceAdapter.Context.CreateRecorder("example", "example-account", serialNumber, folder);
            recorder.RecordCustomizePageView("example", USER_VIEW_PAGES.Store_Homepage, APP_SUBJECTS.Hello_API);
            recorder.RecordCustomizeEvent("example", BIDefaultApp.Hello.ID, USER_BI_BEHAVIOR.Launch, USER_VIEW_PAGES.Store_Homepage, APP_SUBJECTS.Hello_API);
            recorder.RecordCustomizeEvent("example", BIDefaultApp.Hello.ID, USER_BI_BEHAVIOR.Click, USER_VIEW_PAGES.Store_Homepage, APP_SUBJECTS.Hello_API);
            recorder.RecordCustomizePageView("example", USER_VIEW_PAGES.Setting_page, APP_SUBJECTS.Hello_API);
            recorder.PreClose();
            await recorder.CloseAsync();

            BusinessIntelligenceController controller = BusinessIntelligenceController.Context;
            controller.Source = folder;
            controller.UnBoxingKey = serialNumber;
            controller.EnableDebugMode = false;
            BIManagerStatus status = await controller.StartBatchTaskListAsync();

            Console.WriteLine("Upload status: " + status);
            string[] files = Directory.GetFiles(folder);
            Console.WriteLine("Files left in the folder: " + files.Length);
            foreach (string file in files)
            {
                Console.WriteLine("Left in the folder: " + file);
            }
        }
    }
}
