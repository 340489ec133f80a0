using System;
using System.Diagnostics;
using System.IO;

namespace DRG.DRGInterfaceClient
{
    /// <summary>日志：每行带时间戳写入程序目录下的日志文件，并通过 OnLog 通知界面。</summary>
    public static class Logger
    {
        public static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DRGInterfaceClient.log");
        private static readonly object Sync = new object();

        public static event Action<string> OnLog;

        public static void Info(string msg) => Write("INFO", msg);

        public static void Error(string msg, Exception ex) => Write("ERROR", ex == null ? msg : msg + " " + ex.Message);

        private static void Write(string level, string msg)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {msg}";
            lock (Sync) File.AppendAllText(FilePath, line + Environment.NewLine);
            // Raised outside the lock: the form's handler waits for the UI thread.
            OnLog?.Invoke(line);
        }

        public static void OpenLogFile()
        {
            try
            {
                Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Error("打开日志失败：" + FilePath, ex);
            }
        }

        public static void Clear()
        {
            lock (Sync) File.WriteAllText(FilePath, "");
        }
    }
}
