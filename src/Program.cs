/*
 * Runs one headless sync and exits with its result code when an argument is --sync, ignoring case;
 * otherwise opens the main window.
 */
using System;
using System.Windows.Forms;

namespace DRG.DRGInterfaceClient
{
    static class Program
    {
        /// <summary>应用入口。支持 --sync 无头模式（供 Windows 计划任务调用）。</summary>
        [STAThread]
        static void Main(string[] args)
        {
            foreach (var a in args)
            {
                if (string.Equals(a, "--sync", StringComparison.OrdinalIgnoreCase))
                {
                    // Main is not async, so the run is awaited synchronously; Environment.Exit
                    // ends the process before the UI setup below.
                    var rc = HeadlessRunner.RunOnceAsync().GetAwaiter().GetResult();
                    Environment.Exit(rc);
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
