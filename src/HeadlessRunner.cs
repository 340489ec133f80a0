using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DRG.DRGInterfaceClient
{
    /// <summary>--sync 无头模式（计划任务调用）：同步配置中的定时机构，全部成功返回 0。</summary>
    public static class HeadlessRunner
    {
        public static async Task<int> RunOnceAsync()
        {
            var scheduled = Config.Current.ScheduledHospCodes ?? new List<string>();
            if (scheduled.Count == 0)
            {
                Logger.Error("未设置定时机构，无头同步未执行", null);
                return 1;
            }
            var resp = await DrgApiClient.QueryHospitalInfoAsync("", "", SessionBuilder.BuildDefault(Config.Current.SessionDefaults));
            if (!DrgApiClient.IsOk(resp))
            {
                Logger.Error("加载机构失败：" + DrgApiClient.GetError(resp), null);
                return 2;
            }
            var list = (DrgApiClient.GetResultArray(resp) ?? new object[0])
                .OfType<Dictionary<string, object>>()
                .Select(DrgApiClient.ParseHospital)
                .Where(h => scheduled.Contains(h.code, StringComparer.OrdinalIgnoreCase))
                .ToList();
            int ok = 0;
            foreach (var hosp in list)
                if (await SyncHospitalAsync(hosp)) ok++;
            Logger.Info($"无头同步完成：成功 {ok} 家，失败 {scheduled.Count - ok} 家（定时机构 {scheduled.Count} 家）");
            return ok == scheduled.Count ? 0 : 3;
        }

        /// <summary>同步一家机构：查配置、算区间、按天执行 02010067；任一天失败即算该机构失败。</summary>
        public static async Task<bool> SyncHospitalAsync(HospitalInfoItem hosp)
        {
            // 每家机构身份不同，BUSI 也随机构走
            var session = SessionBuilder.Build(hosp, Config.Current.SessionDefaults);
            var cfgResp = await DrgApiClient.GetSyncConfigAsync(hosp.hospCode, session);
            if (!DrgApiClient.IsOk(cfgResp))
            {
                Logger.Error($"机构 {hosp.descripts} 配置加载失败：{DrgApiClient.GetError(cfgResp)}", null);
                return false;
            }
            var cfg = DrgApiClient.ParseSyncConfig(DrgApiClient.GetResult(cfgResp));
            var (syncStart, syncEnd) = DrgApiClient.ComputeDateRange(cfg.syncType, cfg.lookbackDays, Config.Current.FullSyncStartDays);

            // 按天拆分：02010067 一次只支持 2 天，多天区间逐天各调一次
            var batches = DrgApiClient.SplitByDay(syncStart, syncEnd);
            Logger.Info($"开始同步 机构={hosp.descripts} syncType={cfg.syncType} 区间[{syncStart},{syncEnd}] 拆分为 {batches.Count} 批（按天执行 02010067）");

            int dayOk = 0, dayFail = 0;
            foreach (var b in batches)
            {
                // When the config gives no synFlag, "Y" is sent.
                var resp = await DrgApiClient.GetInpatientDataAsync(hosp.hospCode, b.Item1, b.Item2, cfg.synFlag ?? "Y", session);
                if (DrgApiClient.IsOk(resp))
                {
                    dayOk++;
                    Logger.Info($"机构 {hosp.descripts} 日期 {b.Item1} 同步成功");
                }
                else
                {
                    dayFail++;
                    Logger.Error($"机构 {hosp.descripts} 日期 {b.Item1} 同步失败：{DrgApiClient.GetError(resp)}", null);
                }
            }
            if (dayFail == 0)
            {
                Logger.Info($"机构 {hosp.descripts} 同步成功（{dayOk} 天全部成功）");
                return true;
            }
            else
            {
                Logger.Error($"机构 {hosp.descripts} 同步完成但存在失败：成功 {dayOk} 天，失败 {dayFail} 天", null);
                return false;
            }
        }
    }
}
