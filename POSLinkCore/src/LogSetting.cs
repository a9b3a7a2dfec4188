using System;
using System.Runtime.InteropServices;

namespace POSLinkCore
{
    /// <summary>
    /// Settings for writing the log; a new instance starts at file "POSLog", the current directory,
    /// 30 days, enabled and Debug level.
    /// </summary>
    [ComVisible(true)]
    [Guid("21CF4473-9060-4FC9-A6C9-7E8C966881D6")]
    [ClassInterface(ClassInterfaceType.AutoDual)] 
    public class LogSetting
    {
        // enum for log level, Debug > Error
        [ComVisible(true)]
        [Guid("128F8737-F7A2-4975-AEBE-9FF7FC3D36D0")]
        public enum LogLevel
        {
            // Error log level
            Error,
            // Debug log level
            Debug
        }

        // Name of log file, default "POSLog"
        private String _fileName;
        // Location where to store log file, default is current location
        private String _filePath;
        // Number of days to keep log file, default 30 days
        private int _days;
        // Switch to determine if write log or not, default true
        private Boolean _enabled;
        // Log level
        private LogLevel _mode;

        public LogSetting()
        {
            _fileName = "POSLog";
            // Read once at construction, so a later change of the process working directory does
            // not move an already created setting.
            _filePath = Environment.CurrentDirectory;
            _days = 30;
            _enabled = true;
            _mode = LogLevel.Debug;
        }

        public String FileName
        {
            get
            { 
                return _fileName;
            }
            set
            {
                // Null or empty restores the default name, so FileName never returns null or
                // empty.
                if(String.IsNullOrEmpty(value))
                {
                    _fileName = "POSLog";
                }
                else
                {
                    _fileName = value;
                }
            }
        }
        public String FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                // Null, empty or exactly ".\" all resolve to the current directory at the time of
                // the set; any other relative path is stored as given.
                if((String.IsNullOrEmpty(value))||(String.Equals(value, @".\")))
                {
                    _filePath = Environment.CurrentDirectory;
                }
                else
                {
                    _filePath = value;
                }
            }
        }
        public int Days
        {
            get
            {
                return _days;
            }
            // No range check is made, so zero or negative values are stored unchanged.
            set
            {
                _days = value;
            }
        }
        public Boolean Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }
        public LogLevel Level
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
            }
        }
    }
}
