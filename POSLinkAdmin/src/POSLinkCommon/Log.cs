// Written for this tree from its callers: the SDK's log, written to a dated text file under the
// folder and name of POSLinkCore.LogSetting while logging is enabled.
using System;
using System.IO;

namespace POSLinkCommon
{
    internal class Log
    {
        internal enum LogTypeEnum
        {
            ERROR,
            DEBUG
        }

        /// <summary>
        /// How a message is turned into text before writing: Empty writes it as given, Hex writes
        /// each character as two hex digits.
        /// </summary>
        internal enum ConvertMessageTypeEnum
        {
            Empty,
            Hex
        }

        private readonly object _gate = new object();

        internal POSLinkCore.LogSetting LogSetting { get; set; } = new POSLinkCore.LogSetting();

        /// <summary>
        /// Writes one line to FilePath/FileNameyyyyMMdd.txt. Debug lines are kept only at Debug
        /// level. withTime puts the time in front. Failures to write are ignored, so logging never
        /// stops a command.
        /// </summary>
        internal void WriteLog(LogTypeEnum type, string message, ConvertMessageTypeEnum convert, bool withTime)
        {
            POSLinkCore.LogSetting setting = LogSetting;
            if (setting == null || !setting.Enabled)
            {
                return;
            }
            if (type == LogTypeEnum.DEBUG && setting.Level != POSLinkCore.LogSetting.LogLevel.Debug)
            {
                return;
            }
            string text = message ?? "";
            if (convert == ConvertMessageTypeEnum.Hex)
            {
                text = BitConverter.ToString(System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes(text));
            }
            string line = (withTime ? DateTime.Now.ToString("HH:mm:ss.fff") + " " : "") + type + " " + text;
            try
            {
                lock (_gate)
                {
                    Directory.CreateDirectory(setting.FilePath);
                    string path = Path.Combine(setting.FilePath, setting.FileName + DateTime.Now.ToString("yyyyMMdd") + ".txt");
                    File.AppendAllText(path, line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
