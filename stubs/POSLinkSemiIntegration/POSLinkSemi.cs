// Stand-in for the SDK's entry point: hands out one Terminal per connection setting.
using System.Collections.Generic;
using System.Linq;
using POSLinkCore.CommunicationSetting;

namespace POSLinkSemiIntegration
{
    public class POSLinkSemi
    {
        private static readonly POSLinkSemi Instance = new POSLinkSemi();
        private readonly Dictionary<string, Terminal> _terminals = new Dictionary<string, Terminal>();

        private POSLinkSemi()
        {
        }

        public static POSLinkSemi GetPOSLinkSemi()
        {
            return Instance;
        }

        public void SetLogSetting(POSLinkCore.LogSetting logSetting)
        {
            Terminal.ChangeLog(logSetting);
        }

        /// <summary>
        /// The same address, port (or serial port) and timeout give back the same Terminal until
        /// it is removed.
        /// </summary>
        public Terminal GetTerminal(CommunicationSetting setting)
        {
            string key = Key(setting);
            lock (_terminals)
            {
                Terminal terminal;
                if (key == null || !_terminals.TryGetValue(key, out terminal))
                {
                    terminal = new Terminal(setting);
                    if (key != null)
                    {
                        _terminals[key] = terminal;
                    }
                }
                return terminal;
            }
        }

        public void RemoveTerminal(Terminal terminal)
        {
            lock (_terminals)
            {
                foreach (string key in _terminals.Where(x => ReferenceEquals(x.Value, terminal)).Select(x => x.Key).ToList())
                {
                    _terminals.Remove(key);
                }
            }
        }

        private static string Key(CommunicationSetting setting)
        {
            switch (setting)
            {
                case TcpSetting tcp:
                    return "TCP|" + tcp.Ip + "|" + tcp.Port + "|" + tcp.Timeout;
                case SslSetting ssl:
                    return "SSL|" + ssl.Ip + "|" + ssl.Port + "|" + ssl.Timeout;
                case POSLinkUart.UartSetting uart:
                    return "UART|" + uart.SerialPortName + "|" + uart.BaudRate + "|" + uart.Timeout;
                default:
                    return null;
            }
        }
    }
}
