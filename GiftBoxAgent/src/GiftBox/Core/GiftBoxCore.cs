using GiftBox.Extension.DataManager;
using System.Diagnostics;

namespace GiftBox.Core
{
    public class GiftBoxCore
    {
        /// <summary>
        /// Writes one line with the level, the class name and the message.
        /// </summary>
        public void Log(string className, string message, EventLogLevel level)
        {
            Trace.WriteLine(string.Format("[{0}] {1}: {2}", level, className, message));
        }
    }
}
