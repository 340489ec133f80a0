using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using static DRG.DRGInterfaceClient.Tests.Harness;

namespace DRG.DRGInterfaceClient.Tests
{
    /// <summary>One test for each job of JOBS.md, through MainForm and HeadlessRunner.</summary>
    public class JobTests
    {
        [Fact]
        public void StartWindow_ShowsEndpointInstitutionsAndTray()
        {
            using (var form = Open())
            {
                Assert.True(form.Visible);
                Assert.Equal(Endpoint, Get<TextBox>(form, "txtEndpoint").Text);
                var list = Get<CheckedListBox>(form, "clbHospital");
                Assert.Equal("市第一人民医院", list.GetItemText(list.Items[0]));
                Assert.NotNull(Get<TrayIcon>(form, "tray"));
            }
        }

        [Fact]
        public void LoadInstitutions_RestoresChecksByCodeAndReportsErrors()
        {
            using (var form = Open("h002"))
            {
                Assert.Equal(new[] { 1 }, Get<CheckedListBox>(form, "clbHospital").CheckedIndices.Cast<int>());
                Assert.Equal("已选 1 家", Get<Label>(form, "lblSelectedCount").Text);

                var endpoint = Get<TextBox>(form, "txtEndpoint");
                endpoint.Text = " ";
                Click(form, "btnLoadHosp");
                Until(() => Messages.Contains("接口地址不能为空"));

                endpoint.Text = "http://127.0.0.1:1/csp/drg/sysInternalMutiple";
                Click(form, "btnLoadHosp");
                Until(() => Messages.Any(m => m.StartsWith("加载机构失败：") && m.Length > 7));
            }
        }

        [Fact]
        public void Select_AllNoneAndClickUpdateCount()
        {
            using (var form = Open())
            {
                var count = Get<Label>(form, "lblSelectedCount");
                Click(form, "btnSelectAll");
                Assert.Equal("已选 3 家", count.Text);
                Click(form, "btnSelectNone");
                Assert.Equal("已选 0 家", count.Text);
                Check(form, 2);
                Until(() => count.Text == "已选 1 家");
            }
        }

        [Fact]
        public void PreviewConfig_TranslatesLabelsAndClearsOnFailure()
        {
            using (var form = Open())
            {
                Check(form, 1);
                Until(() => Label(form, "syncType") == "同步类型: 全量");
                Assert.Equal("调度频率: 每周", Label(form, "frequency"));
                Assert.Equal("是否启用: 否", Label(form, "enabled"));
                Assert.Equal("预警标志: 是", Label(form, "warningFlag"));
                Assert.Equal("状态: 停用", Label(form, "status"));

                // A late reply for an institution no longer previewed leaves the display alone.
                var load = typeof(MainForm).GetMethod("LoadPreviewConfigAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var late = (Task)load.Invoke(form, new[] { Get<CheckedListBox>(form, "clbHospital").Items[0] });
                Until(() => late.IsCompleted);
                Assert.Equal("调度频率: 每周", Label(form, "frequency"));

                Check(form, 2);
                Click(form, "btnLoadConfig");
                Until(() => Log(form).Contains("预览配置加载失败（机构 区妇幼保健院）"));
                Until(() => Label(form, "syncType") == "同步类型: (未加载)");
            }
        }

        [Fact]
        public void SyncNow_CallsEachDayAndCountsInstitutions()
        {
            using (var form = Open())
            {
                Click(form, "btnSyncNow");
                Until(() => Messages.Contains("请至少勾选一家医疗机构"));

                Check(form, 0, 2);
                Click(form, "btnSyncNow");
                Click(form, "btnSyncNow");
                Until(() => Log(form).Contains("批量同步完成：成功 1 家，失败 1 家（共 2 家）"));
                Assert.Equal(new[] { 2, 1, 0 }.Select(d => $"46600083 {Day(d)} {Day(d)} Y"), Calls());
                Assert.Contains($"机构 市第一人民医院 日期 {Day(0)} 同步成功", Log(form));
                Assert.Contains("机构 区妇幼保健院 配置加载失败：", Log(form));
            }
        }

        [Fact]
        public void Schedule_TicksSyncAndStopDeletesTask()
        {
            using (var form = Open())
            {
                Check(form, 0);
                Click(form, "btnStartSchedule");
                Assert.Contains("已启动整点轮询", Log(form));

                // The timer's callback, on a pool thread as at the top of the hour.
                var scheduler = Get<SchedulerService>(form, "_scheduler");
                var tick = typeof(SchedulerService).GetMethod("Tick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var fired = Task.Run(() => tick.Invoke(scheduler, new object[] { null }));
                Until(() => fired.IsCompleted && Log(form).Contains("批量同步完成：成功 1 家"));

                Click(form, "btnRegisterTask");
                Until(() => Messages.Any(m => m.StartsWith("已注册计划任务")));
                var task = Path.Combine(TaskDir, Config.Current.TaskName);
                Assert.True(File.Exists(task));
                Click(form, "btnStopSchedule");
                Assert.Contains("已停止整点轮询", Log(form));
                Assert.False(File.Exists(task));
            }
        }

        [Fact]
        public void RegisterTask_WeeklyAtFirstTimeRunsSync()
        {
            using (var form = Open())
            {
                Check(form, 0, 1);
                Click(form, "btnRegisterTask");
                Until(() => Messages.Any(m => m.StartsWith("已注册计划任务（每周，覆盖 2 家机构）")));
                var task = File.ReadAllLines(Path.Combine(TaskDir, Config.Current.TaskName));
                var exe = Path.Combine(BaseDir, "DRGInterfaceClient.exe");
                Assert.Equal(new[] { "name=" + Config.Current.TaskName, $"command=\"{exe}\" --sync", "schedule=WEEKLY", "time=02:00" }, task);
            }
        }

        [Fact]
        public void SetScheduledHosp_SavesCodesToConfigFile()
        {
            using (var form = Open())
            {
                Check(form, 0, 2);
                Click(form, "btnSetScheduledHosp");
                Until(() => Messages.Contains("已设为定时机构（2 家）"));
                var saved = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(Config.FilePath));
                Assert.Equal(new[] { "H001", "H003" }, saved.ScheduledHospCodes);
            }
        }

        [Fact]
        public void HeadlessSync_SyncsSavedInstitutionsAndReturnsCode()
        {
            Open().Dispose();
            Config.Current.ScheduledHospCodes = new[] { "h001", "H002" }.ToList();
            Config.Save();
            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(BaseDir, "DRGInterfaceClient.exe")}\" --sync") { UseShellExecute = false };
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            var expected = new[] { "46600083", "46600084" }.SelectMany(h => new[] { 2, 1, 0 }.Select(d => $"{h} {Day(d)} {Day(d)} {(h == "46600083" ? "Y" : "N")}"));
            Assert.Equal(expected, Calls());
            Assert.Contains("无头同步完成：成功 2 家，失败 0 家", File.ReadAllText(Logger.FilePath));

            // An institution whose config fails, or none saved at all, is a failed run.
            Config.Current.ScheduledHospCodes = new[] { "H001", "H003" }.ToList();
            Assert.NotEqual(0, Await(HeadlessRunner.RunOnceAsync()));
            Config.Current.ScheduledHospCodes.Clear();
            Assert.NotEqual(0, Await(HeadlessRunner.RunOnceAsync()));
        }

        [Fact]
        public void Log_ShowsInPaneAndFileAndClears()
        {
            using (var form = Open())
            {
                Logger.Info("日志测试行");
                Assert.Contains("[INFO] 日志测试行", Log(form));
                Assert.Contains("[INFO] 日志测试行", File.ReadAllText(Logger.FilePath));
                Click(form, "btnClearLog");
                Assert.Equal("", Log(form));
                Assert.Equal("", File.ReadAllText(Logger.FilePath));
            }
        }

        [Fact]
        public void Tray_CloseHidesAndMenuShowsOrExits()
        {
            using (var form = Open())
            {
                form.Close();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
                var menu = Get<NotifyIcon>(Get<TrayIcon>(form, "tray"), "_icon").ContextMenuStrip;
                menu.Items[0].PerformClick();
                Assert.True(form.Visible);
                menu.Items[1].PerformClick();
                Until(() => !form.Visible);
            }
        }
    }
}
