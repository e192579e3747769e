using BusinessIntelligenceUploader;
using GiftBoxBusinessIntelligence.BusinessIntelligenceScheduler;
using System.Windows;

namespace GiftBoxAgent
{
    class CommandManager
    {
        private bool _isDebugMode;

        public void EnableDebugMode(bool enable)
        {
            _isDebugMode = enable;
        }

        /// <summary>
        /// Uploads the folder's record files, then ends the agent: it opens no window, so nothing
        /// else shuts it down.
        /// </summary>
        public async void Start(string path)
        {
            BusinessIntelligenceActionAdapter controller = BusinessIntelligenceActionAdapter.Context.CreateBIController();
            controller.Source = path;
            controller.UnBoxingKey = controller.GetComputerSerialNumber();
            controller.EnableDebugMode = _isDebugMode;
            await controller.StartBatchTaskListAsync();

            Application.Current.Shutdown();
        }
    }
}
