using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DRG.DRGInterfaceClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRG.DRGInterfaceClient.Tests
{
    /// <summary>The DRG server stand-in on a port of its own, schtasks from stubs/, and a pumped MainForm.</summary>
    public static class Harness
    {
        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string TaskDir = Path.Combine(Path.GetTempPath(), "drg-tests-schtasks");
        public static readonly string Endpoint;
        public static readonly DrgServer.Server Server;
        public static readonly List<string> Messages = new List<string>();

        static Harness()
        {
            File.Delete(Config.FilePath);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new DrgServer.Server(port, Path.Combine(BaseDir, "data.json"));
            Endpoint = $"http://127.0.0.1:{port}/csp/drg/sysInternalMutiple";
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", TaskDir);
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(BaseDir, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>Opens the window as Program does, with the given saved institutions, once its list has loaded.</summary>
        public static MainForm Open(params string[] scheduled)
        {
            Config.Current.Endpoint = Endpoint;
            Config.Current.FullSyncStartDays = 2;
            Config.Current.ScheduledHospCodes = scheduled.ToList();
            Messages.Clear();
            lock (Server.InpatientCalls) Server.InpatientCalls.Clear();
            var closer = new System.Windows.Forms.Timer { Interval = 50 };
            closer.Tick += (s, e) => CloseMessageBoxes();
            closer.Start();
            var form = new MainForm();
            form.Disposed += (s, e) => closer.Dispose();
            form.Show();
            Until(() => Get<CheckedListBox>(form, "clbHospital").Items.Count == 3);
            return form;
        }

        /// <summary>MessageBox.Show blocks until closed: record its text and close it.</summary>
        private static void CloseMessageBoxes()
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToList())
            {
                var text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);
                Messages.Add((string)text ?? box.Text);
                box.Close();
            }
        }

        public static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void Click(MainForm form, string button) => Get<Button>(form, button).PerformClick();

        public static void Check(MainForm form, params int[] indices)
        {
            foreach (var i in indices) Get<CheckedListBox>(form, "clbHospital").SetItemChecked(i, true);
        }

        public static string Log(MainForm form) => Get<TextBox>(form, "txtLog").Text;

        public static string Label(MainForm form, string field) => Get<Dictionary<string, Label>>(form, "cfgLabelMap")[field].Text;

        public static string[] Calls()
        {
            lock (Server.InpatientCalls) return Server.InpatientCalls.ToArray();
        }

        public static string Day(int back) => DateTime.Today.AddDays(-back).ToString("yyyy-MM-dd");

        /// <summary>Waits for a task while pumping: its continuations post to the form's thread.</summary>
        public static T Await<T>(System.Threading.Tasks.Task<T> task)
        {
            Until(() => task.IsCompleted);
            return task.Result;
        }

        /// <summary>Pumps the form's message loop until the condition holds.</summary>
        public static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("condition not met");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
