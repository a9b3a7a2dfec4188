// Written for this tree from its callers: the separators the Manage packers put between fields.
namespace POSLinkCommon
{
    internal static class POSLinkConst
    {
        internal const string STX_STRING = "\u0002";
        internal const string ETX_STRING = "\u0003";
        internal const string FS = "\u001C";
    }
}
