// Stand-in for the hospital's DRG interface server, for running and testing DRGInterfaceClient
// on machines without it. It answers the client's POST {serviceCode, session, data} with
// {code, msg, result} computed from data.json beside it, and records each 02010067 call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DrgServer
{
    public class Server
    {
        public readonly List<string> InpatientCalls = new List<string>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, object> _data;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public Server(int port, string dataFile)
        {
            _data = (Dictionary<string, object>)_json.DeserializeObject(File.ReadAllText(dataFile));
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/csp/drg/sysInternalMutiple/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 52773;
            new Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            Console.WriteLine($"DRG server stand-in on http://127.0.0.1:{port}/csp/drg/sysInternalMutiple");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                var ctx = _listener.GetContext();
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                Console.WriteLine("request: " + body);
                object reply;
                try { reply = Answer((Dictionary<string, object>)_json.DeserializeObject(body)); }
                catch (Exception ex) { reply = Error("bad request: " + ex.Message); }
                var bytes = Encoding.UTF8.GetBytes(_json.Serialize(reply));
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private object Answer(Dictionary<string, object> req)
        {
            var data = req["data"] as Dictionary<string, object> ?? new Dictionary<string, object>();
            var hospCode = Get(data, "hospCode");
            var configs = (Dictionary<string, object>)_data["configs"];
            switch (Get(req, "serviceCode"))
            {
                case "01040002":
                    var code = Get(data, "code");
                    var descripts = Get(data, "descripts");
                    return Ok(((object[])_data["hospitals"]).Cast<Dictionary<string, object>>()
                        .Where(h => (code == "" || Get(h, "code") == code) && Get(h, "descripts").Contains(descripts)).ToArray());
                case "01040003":
                    return configs.TryGetValue(hospCode, out var cfg) ? Ok(cfg) : Error("机构 " + hospCode + " 无同步配置");
                case "02010067":
                    var known = ((object[])_data["hospitals"]).Cast<Dictionary<string, object>>().Any(h => Get(h, "hospCode") == hospCode);
                    if (!known) return Error("未知机构 " + hospCode);
                    if (!TryDate(Get(data, "startDate"), out var start) || !TryDate(Get(data, "endDate"), out var end))
                        return Error("日期格式应为 yyyy-MM-dd");
                    if (end < start) return Error("结束日期早于开始日期");
                    if ((end - start).TotalDays > 1) return Error("区间不能超过两天");
                    var call = $"{hospCode} {Get(data, "startDate")} {Get(data, "endDate")} {Get(data, "synFlag")}";
                    lock (InpatientCalls) InpatientCalls.Add(call);
                    Console.WriteLine("02010067 recorded: " + call);
                    return Ok("已接收 " + call);
                default:
                    return Error("未知服务 " + Get(req, "serviceCode"));
            }
        }

        private static bool TryDate(string s, out DateTime d) =>
            DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

        private static string Get(Dictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";

        private static object Ok(object result) => new Dictionary<string, object> { { "code", "0" }, { "msg", "成功" }, { "result", result } };

        private static object Error(string msg) => new Dictionary<string, object> { { "code", "-1" }, { "msg", msg } };
    }
}
