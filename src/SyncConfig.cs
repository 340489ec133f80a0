namespace DRG.DRGInterfaceClient
{
    /// <summary>机构同步配置（服务端返回）。</summary>
    public class SyncConfig
    {
        public string syncType { get; set; }
        public string frequency { get; set; }
        public string scheduledTime { get; set; }
        public int lookbackDays { get; set; }
        public bool enabled { get; set; }
        public string synFlag { get; set; }
        public string warningFlag { get; set; }
        public string status { get; set; }
    }
}
