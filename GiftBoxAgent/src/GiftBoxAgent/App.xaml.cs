/*
 * Starts the agent from the command line. It needs exactly two arguments: a command and a path.
 * "Start" runs a CommandManager on the path, and "DebugStart" does the same with debug mode on.
 * Any other input exits with code -1.
 */
using System.Windows;

namespace GiftBoxAgent
{
    public partial class App : Application
    {
        /// <summary>
        /// Stored as a field so the manager stays referenced after OnStartup returns.
        /// </summary>
        CommandManager _cmdManager;
        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args.Length == 2)
            {
                string cmd = e.Args[0];
                string path = e.Args[1];
                switch (cmd)
                {
                    case "Start":
                        _cmdManager = new CommandManager();
                        _cmdManager.Start(path);
                        break;
                    case "DebugStart":
                        _cmdManager = new CommandManager();
                        // Debug mode is switched on before Start is called.
                        _cmdManager.EnableDebugMode(true);
                        _cmdManager.Start(path);
                        break;
                    default:
                        System.Environment.Exit(-1);
                        break;
                }
            }
            else
            {
                System.Environment.Exit(-1);
            }

            base.OnStartup(e);
        }
    }
}
