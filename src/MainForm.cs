/*
 * Hosts a WinForms window that lists medical institutions returned by the DRG API in a checklist
 * and previews the sync configuration of one checked institution. It runs sync for every checked
 * institution on demand, through the in-process scheduler, or through an OS scheduled task
 * registered via TaskSchedulerHelper. Check changes go through OnHospitalItemCheck into
 * RefreshSelectionUI, which rebuilds _session and starts LoadPreviewConfigAsync; the _bulkUpdating
 * flag holds that path back during programmatic checking so it runs once at the end. Closing the
 * window hides it to the tray unless ExitApp has set _exiting first. Log lines raised by Logger
 * are marshalled onto the UI thread and appended to the log box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DRG.DRGInterfaceClient
{
    /// <summary>DRG 接口客户端主窗体：支持多选机构批量操作 + 后台轮询 + 系统托盘常驻。</summary>
    public class MainForm : Form
    {
        private TextBox txtEndpoint;
        private Label lblHosp;
        private CheckedListBox clbHospital;
        private Button btnLoadHosp, btnSelectAll, btnSelectNone;
        private Label lblSelectedCount;

        private Button btnLoadConfig, btnSyncNow, btnStartSchedule, btnStopSchedule;
        private Button btnRegisterTask, btnSetScheduledHosp;
        private Button btnOpenLog, btnClearLog;
        private GroupBox grpConfig;
        /// <summary>
        /// Maps each config field key to its label inside grpConfig; filled once in
        /// InitializeComponent and read by SetCfg and ClearConfigDisplay.
        /// </summary>
        private Dictionary<string, Label> cfgLabelMap;

        private TextBox txtLog;

        private TrayIcon tray;

        // 预览用的当前选中机构（用于加载配置并在界面展示）
        private HospitalInfoItem _previewHosp;
        /// <summary>
        /// Session built for the preview institution in RefreshSelectionUI; reset to null when
        /// nothing is checked.
        /// </summary>
        private Dictionary<string, object> _session;
        /// <summary>
        /// Last parsed config of the preview institution; cleared together with _session when no
        /// institution is checked.
        /// </summary>
        private SyncConfig _syncConfig;
        private SchedulerService _scheduler;
        /// <summary>
        /// Set only by ExitApp; while false, MainForm_FormClosing cancels every close and hides the
        /// window instead.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// True while code checks items in a loop, so OnHospitalItemCheck does not queue one
        /// refresh per item; the caller refreshes once afterwards.
        /// </summary>
        private bool _bulkUpdating;
        /// <summary>
        /// Stops DoSyncAsync batches from overlapping; it is reset in a finally block so a throwing
        /// sync does not leave it set.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Display names for config keys; a key missing here falls back to the raw key both in
        /// InitializeComponent and in SetCfg.
        /// </summary>
        private static readonly Dictionary<string, string> FieldNames = new Dictionary<string, string>
        {
            { "syncType", "同步类型" },
            { "frequency", "调度频率" },
            { "scheduledTime", "计划时间" },
            { "lookbackDays", "回溯天数" },
            { "enabled", "是否启用" },
            { "synFlag", "同步标志" },
            { "warningFlag", "预警标志" },
            { "status", "状态" }
        };

        public MainForm()
        {
            InitializeComponent();
            _scheduler = new SchedulerService(this);
            // Unsubscribed both in the Disposed handler and in ExitApp; Logger_OnLog does its own
            // thread marshalling.
            Logger.OnLog += Logger_OnLog;
            tray = new TrayIcon(this);

            // The saved endpoint replaces the default address set in InitializeComponent before
            // the hospital list is fetched; that fetch is not awaited.
            Load += (s, e) =>
            {
                txtEndpoint.Text = Config.Current.Endpoint;
                LoadHospitalsAsync();
            };
            FormClosing += MainForm_FormClosing;
            // Unhooks the log handler and releases the tray icon when the form is disposed without
            // going through ExitApp.
            Disposed += (s, e) =>
            {
                Logger.OnLog -= Logger_OnLog;
                tray?.Dispose();
            };
        }

        /// <summary>
        /// Builds every control at fixed pixel positions and wires its events; config labels sit
        /// four per row, so index 5 (synFlag) gets col 1, row 1, i.e. Left 12+180=192 and Top
        /// 22+40=62.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "DRG 接口客户端";
            Size = new Size(760, 700);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(640, 480);

            // ---------- 顶部：接口地址 ----------
            var lblEp = new Label { Left = 8, Top = 15, Width = 76, Text = "接口地址：" };
            txtEndpoint = new TextBox
            {
                Left = 90, Top = 12, Width = 640,
                Text = "http://127.0.0.1:52773/csp/drg/sysInternalMutiple"
            };

            // ---------- 医疗机构多选区 ----------
            lblHosp = new Label { Left = 8, Top = 47, Width = 76, Text = "医疗机构：" };
            clbHospital = new CheckedListBox
            {
                Left = 90, Top = 44, Width = 360, Height = 90,
                CheckOnClick = true,
                DisplayMember = "descripts"
            };
            btnLoadHosp = new Button { Left = 460, Top = 42, Width = 100, Text = "加载机构" };
            btnSelectAll = new Button { Left = 460, Top = 78, Width = 48, Text = "全选" };
            btnSelectNone = new Button { Left = 512, Top = 78, Width = 48, Text = "全否" };
            lblSelectedCount = new Label { Left = 566, Top = 80, Width = 170, Text = "已选 0 家" };

            // ---------- 配置分组框 ----------
            grpConfig = new GroupBox
            {
                Left = 8, Top = 148, Width = 724, Height = 110,
                Text = "同步配置（选中机构预览）"
            };

            var fields = new[] { "syncType", "frequency", "scheduledTime", "lookbackDays", "enabled", "synFlag", "warningFlag", "status" };
            cfgLabelMap = new Dictionary<string, Label>();
            for (int i = 0; i < fields.Length; i++)
            {
                int col = i % 4;
                int row = i / 4;
                var en = fields[i];
                string cn;
                FieldNames.TryGetValue(en, out cn);
                var lbl = new Label
                {
                    Left = 12 + col * 180,
                    Top = 22 + row * 40,
                    Width = 170,
                    Height = 32,
                    Text = (cn ?? en) + ": (未加载)",
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = SystemColors.ControlLight
                };
                cfgLabelMap[en] = lbl;
                grpConfig.Controls.Add(lbl);
            }

            // ---------- 按钮：行为 ----------
            btnLoadConfig     = new Button { Left = 8,   Top = 272, Width = 110, Text = "加载配置" };
            btnSyncNow        = new Button { Left = 124, Top = 272, Width = 110, Text = "立即执行一次" };
            btnStartSchedule  = new Button { Left = 240, Top = 272, Width = 110, Text = "开始调度" };
            btnStopSchedule   = new Button { Left = 356, Top = 272, Width = 110, Text = "停止调度" };
            btnRegisterTask   = new Button { Left = 472, Top = 272, Width = 120, Text = "注册任务计划" };
            btnSetScheduledHosp = new Button { Left = 598, Top = 272, Width = 134, Text = "设为定时机构" };

            // ---------- 按钮：日志 ----------
            btnOpenLog  = new Button { Left = 8,   Top = 308, Width = 110, Text = "打开日志" };
            btnClearLog = new Button { Left = 124, Top = 308, Width = 110, Text = "清空日志" };

            // ---------- 日志区 ----------
            txtLog = new TextBox
            {
                Left = 8, Top = 344, Width = 724, Height = 320,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 9)
            };

            Controls.AddRange(new Control[]
            {
                lblEp, txtEndpoint,
                lblHosp, clbHospital, btnLoadHosp, btnSelectAll, btnSelectNone, lblSelectedCount,
                grpConfig,
                btnLoadConfig, btnSyncNow, btnStartSchedule, btnStopSchedule,
                btnRegisterTask, btnSetScheduledHosp,
                btnOpenLog, btnClearLog,
                txtLog
            });

            // 事件绑定
            btnLoadHosp.Click += async (s, e) => await LoadHospitalsAsync();
            btnLoadConfig.Click += async (s, e) => await LoadPreviewConfigAsync(_previewHosp);
            btnSyncNow.Click += async (s, e) => await DoSyncAsync();
            btnStartSchedule.Click += (s, e) => StartSchedule();
            btnStopSchedule.Click += (s, e) => StopSchedule();
            btnRegisterTask.Click += async (s, e) => await RegisterTaskNow();
            btnSetScheduledHosp.Click += (s, e) => SetScheduledHosp();
            btnOpenLog.Click += (s, e) => Logger.OpenLogFile();
            btnClearLog.Click += (s, e) => { Logger.Clear(); txtLog.Clear(); };
            btnSelectAll.Click += (s, e) => SelectAllHospitals(true);
            btnSelectNone.Click += (s, e) => SelectAllHospitals(false);
            clbHospital.ItemCheck += (s, e) => OnHospitalItemCheck();
        }

        // ---------- 参数确保 ----------

        private bool EnsureEndpoint()
        {
            // The trimmed endpoint is stored in Config.Current only when it is not empty; the text
            // box itself keeps any surrounding spaces.
            var ep = txtEndpoint.Text.Trim();
            if (string.IsNullOrEmpty(ep))
            {
                MessageBox.Show("接口地址不能为空", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtEndpoint.Focus();
                return false;
            }
            Config.Current.Endpoint = ep;
            return true;
        }

        private bool EnsureHospitals(out List<HospitalInfoItem> list)
        {
            // The out list is assigned even when the check fails, in which case it is empty.
            list = GetCheckedHospitals();
            if (list.Count == 0)
            {
                MessageBox.Show("请至少勾选一家医疗机构", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                clbHospital.Focus();
                return false;
            }
            return true;
        }

        // ---------- 多选机构工具 ----------

        private List<HospitalInfoItem> GetCheckedHospitals()
        {
            // Walks items by index, so the result follows the checklist order, not the order in
            // which items were checked; items that are not HospitalInfoItem are skipped.
            var list = new List<HospitalInfoItem>();
            for (int i = 0; i < clbHospital.Items.Count; i++)
            {
                if (!clbHospital.GetItemChecked(i)) continue;
                var h = clbHospital.Items[i] as HospitalInfoItem;
                if (h != null) list.Add(h);
            }
            return list;
        }

        /// <summary>取当前勾选集合里"最后一个被勾上的"当预览用；若没有则回退为 null。</summary>
        private HospitalInfoItem GetLastCheckedHospital()
        {
            // The loop keeps overwriting last, so the result is the checked item nearest the end
            // of the list: with items 0 and 2 checked, item 2 is returned.
            HospitalInfoItem last = null;
            for (int i = 0; i < clbHospital.Items.Count; i++)
            {
                if (!clbHospital.GetItemChecked(i)) continue;
                var h = clbHospital.Items[i] as HospitalInfoItem;
                if (h != null) last = h;
            }
            return last;
        }

        private void SelectAllHospitals(bool check)
        {
            // SetItemChecked raises ItemCheck for each changed item; the flag makes
            // OnHospitalItemCheck return early, and the single refresh below updates count and
            // preview once.
            _bulkUpdating = true;
            for (int i = 0; i < clbHospital.Items.Count; i++)
                clbHospital.SetItemChecked(i, check);
            _bulkUpdating = false;
            RefreshSelectionUI();
        }

        private void OnHospitalItemCheck()
        {
            // ItemCheck 事件触发时，GetItemChecked 尚未更新为最新状态，延到 BeginInvoke 再刷新
            if (_bulkUpdating) return;
            clbHospital.BeginInvoke(new Action(RefreshSelectionUI));
        }

        /// <summary>勾选状态变更后，刷新已选数量、预览机构与预览配置。</summary>
        private void RefreshSelectionUI()
        {
            UpdateSelectedCount();

            // Recomputed on every check change, so the preview config is queried again even when
            // the same institution stays last.
            _previewHosp = GetLastCheckedHospital();
            if (_previewHosp != null)
            {
                _session = SessionBuilder.Build(_previewHosp, Config.Current.SessionDefaults);
                // Not awaited, so a slow or failing preview query never blocks checking. A reply that
                // arrives after the preview has moved to another institution is dropped.
                LoadPreviewConfigAsync(_previewHosp); // fire-and-forget：预览查询失败不打断勾选
            }
            else
            {
                // With nothing checked, session and config are dropped and all labels show the
                // not-loaded text.
                _session = null;
                _syncConfig = null;
                ClearConfigDisplay();
            }
        }

        private void UpdateSelectedCount()
        {
            // Re-enters this method on the UI thread when called from another thread.
            if (lblSelectedCount.InvokeRequired)
            {
                lblSelectedCount.Invoke(new Action(UpdateSelectedCount));
                return;
            }
            lblSelectedCount.Text = "已选 " + GetCheckedHospitals().Count + " 家";
        }

        // ---------- 查询机构 / 配置 ----------

        private async Task LoadHospitalsAsync()
        {
            if (!EnsureEndpoint()) return;
            // The query passes empty filter strings and a default session that is not tied to any
            // institution.
            var resp = await DrgApiClient.QueryHospitalInfoAsync("", "", SessionBuilder.BuildDefault(Config.Current.SessionDefaults));
            if (!DrgApiClient.IsOk(resp))
            {
                MessageBox.Show("加载机构失败：" + DrgApiClient.GetError(resp), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            var list = DrgApiClient.GetResultArray(resp);
            // The list is cleared only after a successful response, so a failed query keeps the
            // old items and their checks.
            clbHospital.Items.Clear();
            if (list == null || list.Length == 0)
            {
                MessageBox.Show("未查询到医疗机构", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                UpdateSelectedCount();
                return;
            }

            // 按配置中保存的定时机构集恢复勾选
            var scheduled = Config.Current.ScheduledHospCodes ?? new List<string>();
            // Restores checks from the saved codes, matched on h.code case-insensitively; entries
            // that are not dictionaries are skipped, and the flag defers the refresh to the single
            // call below.
            _bulkUpdating = true;
            foreach (var item in list)
            {
                var d = item as Dictionary<string, object>;
                if (d == null) continue;
                var h = DrgApiClient.ParseHospital(d);
                var idx = clbHospital.Items.Add(h);
                if (scheduled.Contains(h.code, StringComparer.OrdinalIgnoreCase))
                    clbHospital.SetItemChecked(idx, true);
            }
            _bulkUpdating = false;
            RefreshSelectionUI();
        }

        private async Task LoadPreviewConfigAsync(HospitalInfoItem hosp)
        {
            // A null institution, e.g. clicking the load button with nothing checked, only clears
            // the labels.
            if (hosp == null) { ClearConfigDisplay(); return; }
            if (!EnsureEndpoint()) return;

            // Builds its own session for the given institution rather than reading _session.
            var session = SessionBuilder.Build(hosp, Config.Current.SessionDefaults);
            var resp = await DrgApiClient.GetSyncConfigAsync(hosp.hospCode, session);
            if (hosp != _previewHosp) return; // 预览机构已切换，丢弃过期应答
            if (!DrgApiClient.IsOk(resp))
            {
                // A failure is logged and the labels cleared without a message box, so repeated
                // check changes raise no dialogs.
                Logger.Error($"预览配置加载失败（机构 {hosp.descripts}）：{DrgApiClient.GetError(resp)}", null);
                ClearConfigDisplay();
                return;
            }
            _syncConfig = DrgApiClient.ParseSyncConfig(DrgApiClient.GetResult(resp));
            UpdateConfigDisplay(_syncConfig);
        }

        /// <summary>批量同步：依次对勾选的每家机构查配置 + 执行 02010067（事件在调度线程触发，marshal 回 UI）。</summary>
        public async Task DoSyncAsync()
        {
            // From another thread the call is re-run on the UI thread; Invoke returns once that
            // call reaches its first await, so the caller does not wait for the batch.
            if (InvokeRequired) { Invoke(new Action(() => DoSyncAsync())); return; }
            if (!EnsureEndpoint()) return;
            if (!EnsureHospitals(out var list)) return;
            // 整点轮询或重复点击时，上一次批量同步未完成则不再并发执行
            if (_syncing) { Logger.Info("上一次批量同步尚未完成，本次跳过"); return; }
            _syncing = true;

            int ok = 0, fail = 0;
            try
            {
                // Institutions are synced one at a time in checklist order.
                foreach (var hosp in list)
                {
                    // Success or failure is counted from the boolean returned by
                    // SyncHospitalAsync; an exception ends the loop, clears _syncing and skips the
                    // summary line.
                    if (await HeadlessRunner.SyncHospitalAsync(hosp)) ok++; else fail++;
                }
            }
            finally { _syncing = false; }
            Logger.Info($"批量同步完成：成功 {ok} 家，失败 {fail} 家（共 {list.Count} 家）");
        }

        // ---------- 调度 ----------

        public void TriggerSync()
        {
            // Discards the task so callers need not await; DoSyncAsync handles thread marshalling
            // and overlap itself.
            _ = DoSyncAsync();
        }

        private void StartSchedule()
        {
            // At least one institution must be checked; the list is used here only for the count
            // in the balloon.
            if (!EnsureHospitals(out var list)) return;
            _scheduler.StartHourly();
            tray?.ShowBalloon("已启动内部整点轮询（覆盖 " + list.Count + " 家机构）");
        }

        private void StopSchedule()
        {
            _scheduler.Stop();
            // Stopping also deletes the OS scheduled task named by Config.Current.TaskName, not
            // only the in-process scheduler.
            TaskSchedulerHelper.Delete(Config.Current.TaskName);
            tray?.ShowBalloon("已停止调度");
        }

        private async Task RegisterTaskNow()
        {
            if (!EnsureHospitals(out var list)) return;

            // 触发频率：任一机构配置为 weekly 则按每周注册；计划时间取首个非空值
            string freq = "daily";
            // Worked example: configs daily/08:00 then weekly/empty give weekly at 08:00; failed
            // queries are skipped, and if all fail the task is registered daily with an empty
            // time.
            string scheduledTime = "";
            foreach (var hosp in list)
            {
                var session = SessionBuilder.Build(hosp, Config.Current.SessionDefaults);
                var cfgResp = await DrgApiClient.GetSyncConfigAsync(hosp.hospCode, session);
                if (!DrgApiClient.IsOk(cfgResp)) continue;
                var cfg = DrgApiClient.ParseSyncConfig(DrgApiClient.GetResult(cfgResp));
                if (cfg.frequency == "weekly") freq = "weekly";
                if (string.IsNullOrEmpty(scheduledTime)) scheduledTime = cfg.scheduledTime;
            }

            // The task points at the executable with this fixed file name in the application base
            // directory.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DRGInterfaceClient.exe");
            TaskSchedulerHelper.Register(Config.Current.TaskName, exe, freq, scheduledTime);
            MessageBox.Show($"已注册计划任务（{(freq == "weekly" ? "每周" : "每日")}，覆盖 {list.Count} 家机构）：{Config.Current.TaskName}", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>把当前勾选的机构集写入配置，供 --sync 无头执行与计划任务使用。</summary>
        private void SetScheduledHosp()
        {
            if (!EnsureHospitals(out var list)) return;
            // Replaces the saved set rather than merging; it stores h.code, the same field
            // LoadHospitalsAsync matches when restoring checks.
            Config.Current.ScheduledHospCodes = list.ConvertAll(h => h.code);
            Config.Save();
            MessageBox.Show($"已设为定时机构（{list.Count} 家）", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---------- 配置展示 ----------

        private void UpdateConfigDisplay(SyncConfig c)
        {
            // lookbackDays and enabled are turned into strings here; enabled becomes "1" or "0",
            // which TranslateValue shows as yes or no.
            if (c == null) { ClearConfigDisplay(); return; }
            SetCfg("syncType", c.syncType);
            SetCfg("frequency", c.frequency);
            SetCfg("scheduledTime", c.scheduledTime);
            SetCfg("lookbackDays", c.lookbackDays.ToString());
            SetCfg("enabled", c.enabled ? "1" : "0");
            SetCfg("synFlag", c.synFlag);
            SetCfg("warningFlag", c.warningFlag);
            SetCfg("status", c.status);
        }

        private void ClearConfigDisplay()
        {
            // Passing an empty value makes SetCfg show every field as not loaded.
            foreach (var kv in cfgLabelMap) SetCfg(kv.Key, "");
        }

        private void SetCfg(string key, string val)
        {
            Label lbl;
            // Keys without a label are ignored.
            if (!cfgLabelMap.TryGetValue(key, out lbl)) return;
            string cn;
            var name = FieldNames.TryGetValue(key, out cn) ? cn : key;
            lbl.Text = string.IsNullOrEmpty(val) ? $"{name}: (未加载)" : $"{name}: {TranslateValue(key, val)}";
        }

        private static string TranslateValue(string key, string raw)
        {
            // Unrecognised values pass through unchanged, e.g. frequency "monthly" stays
            // "monthly"; flag fields accept 1/Y/true and 0/N/false, with case ignored only for
            // true and false.
            if (string.IsNullOrEmpty(raw)) return raw;
            switch (key)
            {
                case "syncType":
                    if (raw == "full") return "全量";
                    if (raw == "incremental") return "增量";
                    return raw;
                case "frequency":
                    if (raw == "hourly") return "每小时";
                    if (raw == "daily") return "每日";
                    if (raw == "weekly") return "每周";
                    if (raw == "manual") return "手动";
                    return raw;
                case "enabled":
                case "synFlag":
                case "warningFlag":
                    if (raw == "1" || raw == "Y" || raw.Equals("true", StringComparison.OrdinalIgnoreCase)) return "是";
                    if (raw == "0" || raw == "N" || raw.Equals("false", StringComparison.OrdinalIgnoreCase)) return "否";
                    return raw;
                case "status":
                    if (raw == "1") return "正常";
                    if (raw == "0") return "停用";
                    return raw;
                default:
                    return raw;
            }
        }

        // ---------- 窗口/托盘 ----------

        public void ShowMain()
        {
            // A minimized window is restored first, so a window hidden to the tray while minimized
            // comes back at normal size.
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Show();
            BringToFront();
        }

        public void ExitApp()
        {
            // Must be set before Application.Exit so MainForm_FormClosing lets the window close
            // instead of hiding it.
            _exiting = true;
            _scheduler?.Stop();
            tray?.Dispose();
            Logger.OnLog -= Logger_OnLog;
            Application.Exit();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_exiting)
            {
                e.Cancel = true; // 关闭主窗体=缩到托盘
                Hide();
                tray?.ShowBalloon("已最小化到托盘");
            }
        }

        // ---------- 日志区域同步 ----------

        private void Logger_OnLog(string line)
        {
            // Logger may raise from any thread; Invoke blocks that thread until the line has been
            // appended on the UI thread.
            if (txtLog.InvokeRequired)
            {
                txtLog.Invoke(new Action<string>(Logger_OnLog), line);
                return;
            }
            txtLog.AppendText(line + Environment.NewLine);
        }
    }
}
