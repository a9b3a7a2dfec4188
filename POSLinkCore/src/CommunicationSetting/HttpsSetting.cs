/*
 * Stores the address, port and timeout for an HTTPS link in the inherited CommunicationSetting
 * fields, each exposed through a get/set property that assigns without any checks.
 */
using System;
using System.Runtime.InteropServices;

namespace POSLinkCore.CommunicationSetting
{
    [ComVisible(true)]
    [Guid("596EC6D5-FB34-49A2-B80C-10615660D2FF")]
    [ClassInterface(ClassInterfaceType.AutoDual)] 
    public class HttpsSetting : CommunicationSetting
    {
        public string Ip
        {
            get
            {
                return _ip;
            }
            set
            {
                _ip = value;
            }
        }
        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }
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

        /// <summary>
        /// Starts unset, with a null address and port -1, while the timeout keeps the int default
        /// of 0.
        /// </summary>
        public HttpsSetting()
        {
            _ip = null;
            _port = -1;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ip">IP address</param>
        /// <param name="port">Port number</param>
        /// <param name="timeout">Communication timeout</param>
        public HttpsSetting(String ip, int port, int timeout)
        {
            // Copies the arguments unchanged; neither a null ip nor an out-of-range port is
            // rejected at this point.
            _ip = ip;
            _port = port;
            _timeout = timeout;
        }
    }
}
