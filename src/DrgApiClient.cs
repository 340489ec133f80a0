using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DRG.DRGInterfaceClient
{
    /// <summary>
    /// DRG 接口服务端的唯一访问入口。请求：POST {serviceCode, session, data}；
    /// 应答：{code, msg, result}，code 为 "0" 表示成功。通讯失败同样以失败应答返回，不抛异常。
    /// </summary>
    public static class DrgApiClient
    {
        public const string HospitalInfoService = "01040002";
        public const string SyncConfigService = "01040003";
        public const string InpatientDataService = "02010067";

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public static Task<Dictionary<string, object>> QueryHospitalInfoAsync(string code, string descripts, Dictionary<string, object> session)
        {
            return PostAsync(HospitalInfoService, session, new Dictionary<string, object> { { "code", code }, { "descripts", descripts } });
        }

        public static Task<Dictionary<string, object>> GetSyncConfigAsync(string hospCode, Dictionary<string, object> session)
        {
            return PostAsync(SyncConfigService, session, new Dictionary<string, object> { { "hospCode", hospCode } });
        }

        public static Task<Dictionary<string, object>> GetInpatientDataAsync(string hospCode, string start, string end, string synFlag, Dictionary<string, object> session)
        {
            return PostAsync(InpatientDataService, session, new Dictionary<string, object>
            {
                { "hospCode", hospCode }, { "startDate", start }, { "endDate", end }, { "synFlag", synFlag }
            });
        }

        private static async Task<Dictionary<string, object>> PostAsync(string serviceCode, Dictionary<string, object> session, Dictionary<string, object> data)
        {
            try
            {
                var json = new JavaScriptSerializer();
                var body = json.Serialize(new Dictionary<string, object> { { "serviceCode", serviceCode }, { "session", session }, { "data", data } });
                using (var resp = await Http.PostAsync(Config.Current.Endpoint, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                {
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) return Fail($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                    return json.DeserializeObject(text) as Dictionary<string, object> ?? Fail("应答格式错误：" + text);
                }
            }
            catch (Exception ex)
            {
                var inner = ex.GetBaseException();
                return Fail(inner == ex ? ex.Message : ex.Message + " " + inner.Message);
            }
        }

        private static Dictionary<string, object> Fail(string msg)
        {
            return new Dictionary<string, object> { { "code", "-1" }, { "msg", msg } };
        }

        public static bool IsOk(Dictionary<string, object> resp) => Str(resp, "code") == "0";

        public static string GetError(Dictionary<string, object> resp) => Str(resp, "msg") ?? "未知错误";

        public static Dictionary<string, object> GetResult(Dictionary<string, object> resp)
        {
            return resp != null && resp.TryGetValue("result", out var r) ? r as Dictionary<string, object> : null;
        }

        public static object[] GetResultArray(Dictionary<string, object> resp)
        {
            return resp != null && resp.TryGetValue("result", out var r) ? r as object[] : null;
        }

        public static HospitalInfoItem ParseHospital(Dictionary<string, object> d)
        {
            return new HospitalInfoItem { code = Str(d, "code"), hospCode = Str(d, "hospCode"), descripts = Str(d, "descripts") };
        }

        public static SyncConfig ParseSyncConfig(Dictionary<string, object> d)
        {
            if (d == null) return null;
            int.TryParse(Str(d, "lookbackDays"), out var days);
            var en = Str(d, "enabled") ?? "";
            return new SyncConfig
            {
                syncType = Str(d, "syncType"),
                frequency = Str(d, "frequency"),
                scheduledTime = Str(d, "scheduledTime"),
                lookbackDays = days,
                enabled = en == "1" || en == "Y" || en.Equals("true", StringComparison.OrdinalIgnoreCase),
                synFlag = Str(d, "synFlag"),
                warningFlag = Str(d, "warningFlag"),
                status = Str(d, "status")
            };
        }

        /// <summary>同步区间截至今天：全量回溯 fullSyncStartDays 天，增量回溯 lookbackDays 天。</summary>
        public static (string start, string end) ComputeDateRange(string syncType, int lookbackDays, int fullSyncStartDays)
        {
            var today = DateTime.Today;
            var days = syncType == "full" ? fullSyncStartDays : lookbackDays;
            return (today.AddDays(-days).ToString("yyyy-MM-dd"), today.ToString("yyyy-MM-dd"));
        }

        /// <summary>按天拆分区间，每批起止均为同一天。</summary>
        public static List<Tuple<string, string>> SplitByDay(string start, string end)
        {
            var list = new List<Tuple<string, string>>();
            var last = DateTime.ParseExact(end, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            for (var d = DateTime.ParseExact(start, "yyyy-MM-dd", CultureInfo.InvariantCulture); d <= last; d = d.AddDays(1))
            {
                var day = d.ToString("yyyy-MM-dd");
                list.Add(Tuple.Create(day, day));
            }
            return list;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            return d != null && d.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }
    }
}
