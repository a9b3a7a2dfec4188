/*
 * Abstract base holding the shared internal fields that each concrete setting's properties and
 * constructors read and write.
 */
using System;
using System.Runtime.InteropServices;

namespace POSLinkCore.CommunicationSetting
{
    [ComVisible(true)]
    [Guid("0BCDE5ED-77D2-4DC6-AFFB-FB07827ADBC9")]
    [ClassInterface(ClassInterfaceType.AutoDual)] 
    public abstract class CommunicationSetting
    {
        internal string _ip;
        internal int _port;
        internal int _timeout;
        internal string _packageName;
    }
}
