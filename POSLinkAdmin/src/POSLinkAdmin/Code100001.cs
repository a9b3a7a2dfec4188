using System.Runtime.Serialization;

namespace POSLinkAdmin
{
    /// <summary>
    /// Holds the timeout result texts. The numbered variants tell apart what the terminal was
    /// waiting on when time ran out.
    /// </summary>
    [DataContract]
    public class Code100001
    {
        /// <summary>
        /// 通讯超时
        /// </summary>
        public readonly string Timeout = "TIMEOUT";

        /// <summary>
        /// 文件未创建或数据设置超时(POSLink 2.0)
        /// </summary>
        public readonly string Timeout01 =  "TIMEOUT 01";

        /// <summary>
        /// 等待用户选择超时(POSLink 2.0)
        /// </summary>
        public readonly string Timeout02 =  "TIMEOUT 02";

        /// <summary>
        /// 等待用户输入超时(POSLink 2.0)
        /// </summary>
        public readonly string Timeout03 =  "TIMEOUT 03";

        /// <summary>
        /// 等待底层操作超时(未能获取卡片信息) (POSLink 2.0)
        /// </summary>
        public readonly string Timeout04 =  "TIMEOUT 04";

        /// <summary>
        /// 等待插卡超时(POSLink 2.0)
        /// </summary>
        public readonly string Timeout05 =  "TIMEOUT 05";

        /// <summary>
        /// 与主机交易超时(POSLink 2.0)
        /// </summary>
        public readonly string Timeout06 =  "TIMEOUT 06";
    }
}
