using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace DRG.DRGInterfaceClient
{
    /// <summary>客户端配置：窗体与 --sync 共用程序目录下的同一个 JSON 文件。</summary>
    public class Config
    {
        public static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DRGInterfaceClient.config.json");

        private static Config _current;

        public static Config Current => _current ?? (_current = Load());

        public string Endpoint { get; set; } = "http://127.0.0.1:52773/csp/drg/sysInternalMutiple";
        public Dictionary<string, object> SessionDefaults { get; set; } = new Dictionary<string, object>();
        public List<string> ScheduledHospCodes { get; set; } = new List<string>();
        public int FullSyncStartDays { get; set; } = 30;
        public string TaskName { get; set; } = "DRGInterfaceClientSync";

        private static Config Load()
        {
            if (!File.Exists(FilePath)) return new Config();
            return new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(FilePath)) ?? new Config();
        }

        public static void Save()
        {
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(Current));
        }
    }
}
