using System.Runtime.Serialization;

namespace POSLinkAdmin
{
    /// <summary>
    /// Holds the abort result texts. The numbered variants tell apart how the operation was
    /// cancelled, by the user or by another caller.
    /// </summary>
    [DataContract]
    public class Code100002
    {
        /// <summary>
        /// 用户取消
        /// </summary>
        public readonly string Aborted = "ABORTED";

        /// <summary>
        /// 用户操作终止交易(POSLink 2.0)
        /// </summary>
        public readonly string Aborted01 =  "ABORTED 01";

        /// <summary>
        /// other_poslink调用abort指令取消(POSLink 2.0)
        /// </summary>
        public readonly string Aborted02 =  "ABORTED 02";

        /// <summary>
        /// 取消输入(POSLink 2.0)
        /// </summary>
        public readonly string Aborted03 =  "ABORTED 03";

        /// <summary>
        /// 取消选择(POSLink 2.0)
        /// </summary>
        public readonly string Aborted04 =  "ABORTED 04";

        /// <summary>
        /// 用户操作关闭界面(POSLink 2.0)
        /// </summary>
        public readonly string Aborted05 =  "ABORTED 05";

        /// <summary>
        /// 用户取消交易(POSLink 2.0)
        /// </summary>
        public readonly string Aborted07 =  "ABORTED 07";
    }
}
