using System.Collections.Generic;

namespace DRG.DRGInterfaceClient
{
    /// <summary>构造请求会话：默认值之上，按机构带上其身份（hospCode 与 BUSI）。</summary>
    public static class SessionBuilder
    {
        public static Dictionary<string, object> BuildDefault(Dictionary<string, object> defaults)
        {
            return defaults == null ? new Dictionary<string, object>() : new Dictionary<string, object>(defaults);
        }

        public static Dictionary<string, object> Build(HospitalInfoItem hosp, Dictionary<string, object> defaults)
        {
            var session = BuildDefault(defaults);
            session["hospCode"] = hosp.hospCode;
            session["BUSI"] = hosp.code;
            return session;
        }
    }
}
