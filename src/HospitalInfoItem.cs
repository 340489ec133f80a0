namespace DRG.DRGInterfaceClient
{
    /// <summary>医疗机构：code 用于定时机构集，hospCode 用于配置与数据请求，descripts 为显示名。</summary>
    public class HospitalInfoItem
    {
        public string code { get; set; }
        public string hospCode { get; set; }
        public string descripts { get; set; }
    }
}
