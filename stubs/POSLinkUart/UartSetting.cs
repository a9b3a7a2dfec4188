// Stand-in for the SDK's serial-port setting: a caller-supplied channel (008's
// CustomerCommunicationSetting) that 008's transport drives over System.IO.Ports.
using System.IO.Ports;
using POSLinkCore.CommunicationSetting;

namespace POSLinkUart
{
    public class UartSetting : CustomerCommunicationSetting
    {
        private SerialPort _port;

        public string SerialPortName { get; set; }

        public int BaudRate { get; set; } = 9600;

        public override void Open()
        {
            _port = new SerialPort(SerialPortName, BaudRate);
            _port.Open();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _port.Write(buffer, offset, count);
        }

        /// <summary>
        /// Returns 0 at once when nothing has arrived; the transport polls until its timeout.
        /// </summary>
        public override int Read(ref byte[] buffer, int offset, int count)
        {
            if (_port == null || _port.BytesToRead == 0)
            {
                return 0;
            }
            return _port.Read(buffer, offset, count);
        }

        public override void Close()
        {
            if (_port != null)
            {
                _port.Dispose();
                _port = null;
            }
        }
    }
}
