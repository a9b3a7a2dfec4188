/*
 * Keeps the address, port and timeout for an SSL link in the inherited CommunicationSetting
 * fields; its properties read and write them directly, with no range or null checks.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace POSLinkCore.CommunicationSetting
{
    [ComVisible(true)]
    [Guid("77004FC2-5A19-4F19-8016-C697BB627982")]
    [ClassInterface(ClassInterfaceType.AutoDual)] 
    public class SslSetting : CommunicationSetting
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
        /// The parameterless form leaves the address null, the port at -1 and the timeout at the
        /// int default of 0.
        /// </summary>
        public SslSetting()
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
        public SslSetting(String ip, int port, int timeout)
        {
            // Stores ip, port and timeout exactly as passed, with no validation of any of them.
            _ip = ip;
            _port = port;
            _timeout = timeout;
        }
    }
}
