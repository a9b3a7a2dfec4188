/*
 * Carries the package name for an AIDL link in the inherited field, plus overridable transaction
 * hooks that do nothing in this class.
 */
using System;
using System.Runtime.InteropServices;

namespace POSLinkCore.CommunicationSetting
{
    [ComVisible(true)]
    [Guid("F8CEF3E1-B533-4C23-8054-FF29A3DB6474")]
    [ClassInterface(ClassInterfaceType.AutoDual)] 
    public class AidlSetting : CommunicationSetting
    {
        public static String ActionName = "com.jalrera.us.std.poslink.aidl";

        public String PackageName
        {
            get
            {
                return _packageName;
            }
            set
            {
                _packageName = value;
            }
        }
        /// <summary>
        /// The base version returns null, so a response string only comes from a subclass override.
        /// </summary>
        public virtual String DoTrans(String request)
        {
            return null;
        }

        public virtual void AbortTrans()
        {
        }
    }
}
