/*
 * Holds a mutable static known-type list that starts with ResourceFileData alone.
 */
using POSLinkCommon.Manage;
using System;
using System.Collections.Generic;

namespace POSLinkCommon
{
    internal class ToolForAdminOnly
    {
        internal static List<Type> KnowTypeList = new List<Type> { typeof(ResourceFileData) };
    }
}
