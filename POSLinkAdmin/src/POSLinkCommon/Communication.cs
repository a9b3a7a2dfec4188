// Written for this tree from its callers: the transport that every command group shares. It sends
// framed requests over TCP, TLS or a caller-supplied channel and reads the terminal's framed replies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using POSLinkCore.CommunicationSetting;

namespace POSLinkCommon
{
    /// <summary>
    /// One exchange: send the frame, wait for ACK (a NAK resends it, up to three sends), then read
    /// frames until a reply arrives, answering each frame with ACK, or NAK when its LRC is wrong.
    /// A frame whose first field is "1" is a status report (status code, message): it updates
    /// GetReportStatus and the wait goes on; a reply's first field is "0". Cancel sends CAN once
    /// while a reply is awaited. The Timeout of the setting bounds each wait; 0 or less means 60 s.
    /// </summary>
    internal class Communication
    {
        internal enum ConnectType
        {
            Short,
            Long
        }

        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte CAN = 0x18;
        private const int Tries = 3;

        private readonly CommunicationSetting _setting;
        private volatile int _reportStatus = -1;
        private volatile bool _cancel;

        internal Communication(CommunicationSetting setting)
        {
            _setting = setting;
        }

        /// <summary>
        /// Status code of the last status report of the running command; -1 before any.
        /// </summary>
        internal int GetReportStatus()
        {
            return _reportStatus;
        }

        internal void SetCancelFlag(bool cancel)
        {
            _cancel = cancel;
        }

        internal InternalExecutionResult DoProcess(List<byte[]> requests, out List<byte[]> responses)
        {
            return Exchange(requests, out responses);
        }

        /// <summary>
        /// JSON requests travel in the same STX/ETX/LRC frame, with the JSON text as the body; the
        /// replies are handed back as their JSON text. One connection carries all the requests.
        /// </summary>
        internal InternalExecutionResult DoJsonProcess(List<byte[]> requests, out List<byte[]> responses, ConnectType connectType, bool keepStatus)
        {
            List<byte[]> frames = new List<byte[]>();
            // A null list is treated as empty, so no frames are built and Exchange rejects the
            // call with PackRequestError.
            foreach (byte[] json in requests ?? new List<byte[]>())
            {
                // The text must end with ETX before AddStxAndLrc, as in the packers, since
                // ReadFrame and CheckLrc expect ETX then LRC.
                frames.Add(Common.AddStxAndLrc(Encoding.UTF8.GetString(json) + Common.ETX));
            }
            List<byte[]> replies;
            InternalExecutionResult result = Exchange(frames, out replies);
            responses = new List<byte[]>();
            foreach (byte[] reply in replies)
            {
                // This drops STX in front and ETX plus LRC at the end. For example, STX '{' '}'
                // ETX LRC is 5 bytes and gives a 2-byte body. ReadFrame never returns fewer than 3
                // bytes, so the body may be empty but never negative.
                byte[] body = new byte[Math.Max(0, reply.Length - 3)];
                Array.Copy(reply, 1, body, 0, body.Length);
                responses.Add(body);
            }
            return result;
        }

        private InternalExecutionResult Exchange(List<byte[]> requests, out List<byte[]> responses)
        {
            responses = new List<byte[]>();
            InternalExecutionResult result = new InternalExecutionResult();
            // A null list, an empty list or any null entry is rejected before a connection is
            // opened.
            if (requests == null || requests.Count == 0 || requests.Exists(r => r == null))
            {
                result.SetErrorCode(InternalExecutionResult.Code.PackRequestError);
                return result;
            }
            // Both are reset for each command. A cancel left over from an earlier command would
            // otherwise send CAN, and a stale status would show through GetReportStatus.
            _cancel = false;
            _reportStatus = -1;
            Channel channel;
            try
            {
                channel = Channel.Open(_setting, Timeout);
            }
            catch (Exception e)
            {
                Common.Log.WriteLog(Log.LogTypeEnum.ERROR, "Connect: " + e.Message, Log.ConvertMessageTypeEnum.Empty, true);
                result.SetErrorCode(InternalExecutionResult.Code.ConnectError);
                return result;
            }
            // The channel is closed on every path, including an early error return. Requests after
            // a failed one are never sent, and responses keeps only the replies already read.
            using (channel)
            {
                foreach (byte[] request in requests)
                {
                    byte[] reply;
                    InternalExecutionResult.Code code = SendAndReceive(channel, request, out reply);
                    if (code != InternalExecutionResult.Code.Ok)
                    {
                        result.SetErrorCode(code);
                        return result;
                    }
                    responses.Add(reply);
                }
            }
            result.SetErrorCode(InternalExecutionResult.Code.Ok);
            return result;
        }

        private int Timeout
        {
            get
            {
                int timeout = -1;
                if (_setting is TcpSetting)
                {
                    timeout = ((TcpSetting)_setting).Timeout;
                }
                else if (_setting is SslSetting)
                {
                    timeout = ((SslSetting)_setting).Timeout;
                }
                else if (_setting is CustomerCommunicationSetting)
                {
                    timeout = ((CustomerCommunicationSetting)_setting).Timeout;
                }
                // Any other setting type also falls back to 60000 ms.
                return timeout > 0 ? timeout : 60000;
            }
        }

        private InternalExecutionResult.Code SendAndReceive(Channel channel, byte[] request, out byte[] reply)
        {
            reply = null;
            Common.Log.WriteLog(Log.LogTypeEnum.DEBUG, "Send: " + Encoding.GetEncoding("iso-8859-1").GetString(request), Log.ConvertMessageTypeEnum.Empty, true);
            int sends = 0;
            while (true)
            {
                try
                {
                    channel.Write(request);
                }
                catch (Exception)
                {
                    return InternalExecutionResult.Code.SendDataError;
                }
                sends++;
                int answer;
                try
                {
                    // With StreamChannel, bytes that arrive with the ACK stay buffered for
                    // ReadFrame, so a reply sent right behind the ACK is not lost.
                    answer = channel.ReadByte(Timeout);
                }
                catch (Exception)
                {
                    return InternalExecutionResult.Code.RecvAckError;
                }
                if (answer == ACK)
                {
                    break;
                }
                // A closed connection (-2) also lands here and is reported as RecvAckTimeout.
                if (answer < 0)
                {
                    return InternalExecutionResult.Code.RecvAckTimeout;
                }
                // Only NAK causes a resend. With Tries = 3 the request goes out at most three
                // times, and any other byte ends the exchange.
                if (answer != NAK || sends >= Tries)
                {
                    return InternalExecutionResult.Code.RecvAckError;
                }
            }

            // This count is not reset by good frames or status reports, so three bad frames in
            // total end the command.
            int badFrames = 0;
            while (true)
            {
                byte[] frame;
                InternalExecutionResult.Code code = ReadFrame(channel, out frame);
                if (code != InternalExecutionResult.Code.Ok)
                {
                    return code;
                }
                try
                {
                    if (!Common.CheckLrc(frame))
                    {
                        channel.Write(new byte[] { NAK });
                        // After a NAK, the terminal is expected to resend the frame, which the
                        // next ReadFrame picks up.
                        if (++badFrames >= Tries)
                        {
                            return InternalExecutionResult.Code.LrcError;
                        }
                        continue;
                    }
                    channel.Write(new byte[] { ACK });
                }
                catch (Exception)
                {
                    return InternalExecutionResult.Code.SendDataError;
                }
                Common.Log.WriteLog(Log.LogTypeEnum.DEBUG, "Recv: " + Encoding.GetEncoding("iso-8859-1").GetString(frame), Log.ConvertMessageTypeEnum.Empty, true);
                // Frame[1] is the first body byte after STX. The ACK has already been sent, so the
                // terminal moves on to its next frame.
                if (frame.Length > 2 && frame[1] == (byte)'1')
                {
                    // The text between STX and ETX is split on FS and padded to 3 fields, so
                    // fields[1] exists even in a short report. A status that does not parse leaves
                    // the previous value in place.
                    string[] fields = Common.FillStringArray(Encoding.GetEncoding("iso-8859-1").GetString(frame, 1, frame.Length - 3).Split(Common.FS[0]), 3);
                    int status;
                    if (int.TryParse(fields[1], out status))
                    {
                        _reportStatus = status;
                    }
                    continue;
                }
                reply = frame;
                return InternalExecutionResult.Code.Ok;
            }
        }

        /// <summary>
        /// Reads STX ... ETX LRC. Bytes before STX are skipped; a wait longer than the timeout
        /// between bytes gives RecvDataTimeout.
        /// </summary>
        private InternalExecutionResult.Code ReadFrame(Channel channel, out byte[] frame)
        {
            frame = null;
            List<byte> bytes = new List<byte>();
            bool cancelSent = false;
            // Every received byte pushes the deadline out again (see below), so Timeout limits
            // each gap between bytes, not the whole frame. Each status report also starts a new
            // wait.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
            while (true)
            {
                // The flag is cleared once CAN is written, so it goes out only once for each
                // SetCancelFlag(true), even across later frames.
                if (_cancel && !cancelSent)
                {
                    try
                    {
                        channel.Write(new byte[] { CAN });
                    }
                    catch (Exception)
                    {
                        return InternalExecutionResult.Code.SendDataError;
                    }
                    cancelSent = true;
                    _cancel = false;
                }
                int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0)
                {
                    return InternalExecutionResult.Code.RecvDataTimeout;
                }
                int value;
                try
                {
                    // Reads are done in slices of at most 100 ms so that a cancel set meanwhile is
                    // sent within about that time.
                    value = channel.ReadByte(Math.Min(left, 100));
                }
                catch (Exception)
                {
                    return InternalExecutionResult.Code.RecvDataError;
                }
                // -2 means the other side closed the connection.
                if (value == -2)
                {
                    return InternalExecutionResult.Code.RecvDataError;
                }
                if (value < 0)
                {
                    continue;
                }
                // The deadline is reset here, before the STX check, so noise bytes before STX also
                // keep the wait alive.
                deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
                if (bytes.Count == 0 && value != STX)
                {
                    continue;
                }
                bytes.Add((byte)value);
                // The frame ends when the byte before the last one is ETX, which makes the last
                // byte the LRC. The shortest frame is STX ETX LRC; STX 'A' ETX LRC ends at 4
                // bytes.
                if (bytes.Count >= 3 && bytes[bytes.Count - 2] == ETX)
                {
                    frame = bytes.ToArray();
                    return InternalExecutionResult.Code.Ok;
                }
            }
        }

        /// <summary>
        /// A byte channel with timed reads: ReadByte gives the byte, -1 on timeout, -2 when the other
        /// side closed.
        /// </summary>
        private abstract class Channel : IDisposable
        {
            internal static Channel Open(CommunicationSetting setting, int timeout)
            {
                if (setting is TcpSetting)
                {
                    TcpSetting tcp = (TcpSetting)setting;
                    return new StreamChannel(Connect(tcp.Ip, tcp.Port, timeout), null);
                }
                if (setting is SslSetting)
                {
                    SslSetting ssl = (SslSetting)setting;
                    TcpClient client = Connect(ssl.Ip, ssl.Port, timeout);
                    SslStream stream = new SslStream(client.GetStream(), false);
                    // The Ip string is passed as the target host for server authentication. With
                    // no validation callback, the default certificate checks of SslStream apply.
                    stream.AuthenticateAsClient(ssl.Ip);
                    return new StreamChannel(client, stream);
                }
                if (setting is CustomerCommunicationSetting)
                {
                    CustomerCommunicationSetting customer = (CustomerCommunicationSetting)setting;
                    customer.Open();
                    return new CustomerChannel(customer);
                }
                throw new NotSupportedException("No transport for " + (setting == null ? "a null setting" : setting.GetType().Name));
            }

            private static TcpClient Connect(string ip, int port, int timeout)
            {
                TcpClient client = new TcpClient();
                bool connected;
                try
                {
                    // Wait returns false on timeout and throws when the connect fails. Either way
                    // the client is disposed, and Exchange reports ConnectError.
                    connected = client.ConnectAsync(ip, port).Wait(timeout);
                }
                catch (Exception)
                {
                    client.Dispose();
                    throw;
                }
                if (!connected)
                {
                    client.Dispose();
                    throw new TimeoutException("Connect timed out");
                }
                // This turns off Nagle so that one-byte ACK, NAK and CAN replies are sent at once.
                client.NoDelay = true;
                return client;
            }

            internal abstract void Write(byte[] data);

            internal abstract int ReadByte(int timeout);

            public abstract void Dispose();
        }

        private sealed class StreamChannel : Channel
        {
            private readonly TcpClient _client;
            private readonly Stream _stream;
            private readonly byte[] _buffer = new byte[4096];
            private int _offset;
            private int _count;
            private Task<int> _pending;

            internal StreamChannel(TcpClient client, Stream stream)
            {
                _client = client;
                _stream = stream ?? client.GetStream();
            }

            internal override void Write(byte[] data)
            {
                _stream.Write(data, 0, data.Length);
                _stream.Flush();
            }

            internal override int ReadByte(int timeout)
            {
                if (_offset < _count)
                {
                    return _buffer[_offset++];
                }
                // One read stays pending across timed-out calls. Starting a new ReadAsync each
                // time would put two reads on the same buffer and could drop received data.
                if (_pending == null)
                {
                    _pending = _stream.ReadAsync(_buffer, 0, _buffer.Length);
                }
                if (!_pending.Wait(timeout))
                {
                    return -1;
                }
                int read = _pending.Result;
                _pending = null;
                // A completed read of 0 bytes means the peer closed the stream.
                if (read == 0)
                {
                    return -2;
                }
                _offset = 1;
                _count = read;
                return _buffer[0];
            }

            public override void Dispose()
            {
                // For TLS, _stream is the SslStream over the client's stream. For plain TCP, it is
                // the client's own stream.
                _stream.Dispose();
                _client.Dispose();
            }
        }

        private sealed class CustomerChannel : Channel
        {
            private readonly CustomerCommunicationSetting _setting;

            internal CustomerChannel(CustomerCommunicationSetting setting)
            {
                _setting = setting;
            }

            internal override void Write(byte[] data)
            {
                _setting.Write(data, 0, data.Length);
            }

            internal override int ReadByte(int timeout)
            {
                byte[] one = new byte[1];
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                while (true)
                {
                    // At least one read is always tried, even with a timeout of 0. After that the
                    // channel polls every 10 ms until the deadline.
                    if (_setting.Read(ref one, 0, 1) > 0)
                    {
                        return one[0];
                    }
                    if (DateTime.UtcNow >= deadline)
                    {
                        return -1;
                    }
                    Thread.Sleep(10);
                }
            }

            public override void Dispose()
            {
                _setting.Close();
            }
        }
    }
}
