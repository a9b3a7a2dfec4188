/*
 * Base for a caller-defined transport that holds only a timeout; here its virtual open, write,
 * read, close and compare hooks do nothing, read zero bytes, or report no match.
 */
using System;
using System.Runtime.InteropServices;

namespace POSLinkCore.CommunicationSetting
{
    [ComVisible(true)]
    [Guid("3DDF57EB-5A26-4C55-B4F7-3473AA7A9068")]
    [ClassInterface(ClassInterfaceType.AutoDual)] 
    
    public class CustomerCommunicationSetting : CommunicationSetting
    {
        public int Timeout
        {
            get
            {
                return _timeout;
            }
            set
            {
                _timeout = value;
            }
        }
        public virtual bool IsSameCommunication(CustomerCommunicationSetting setting)
        {
            return false;
        }

        public virtual void Open()
        {
        }

        public virtual void Write(byte[] buffer, int offset, int count)
        {
        }

        /// <summary>
        /// The buffer is passed by ref, so an override may swap in another array; this version
        /// reads nothing.
        /// </summary>
        public virtual int Read(ref byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public virtual void Close()
        {
        }
    }
}
