/*
 * Holds the known types, Object and ReportStatusRsp, for data contract JSON serialization.
 */
using System;
using System.Collections.Generic;


namespace POSLinkCommon
{
    class KnowTypeListForCommon
    {
        internal List<Type> KnowTypeList = new List<Type>()
        {
            typeof(Object),
            typeof(ReportStatusRsp),
        };
    }
}
