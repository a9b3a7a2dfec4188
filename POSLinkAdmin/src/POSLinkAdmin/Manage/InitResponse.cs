/*
 * Holds the device and application details a terminal reports on initialization. Each detail is
 * kept in one private field with an internal data member property, which
 * DataContractJsonSerializer uses and which turns empty strings into null so they are not written,
 * and a public property for callers. The touchscreen state, activation state and protocol flag are
 * stored as strings and converted to typed values through POSLinkCommon.Common when read or set
 * publicly. UnPackJson parses the reply into a temporary InitResponse and copies every field, plus
 * the inherited response code and message, onto this instance.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using POSLinkAdmin.Const;
using POSLinkAdmin.Util;

namespace POSLinkAdmin.Manage
{
    [DataContract]
    [Guid("DEEA2182-405F-4E45-A562-112F55DD8A43")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class InitResponse : Response
    {
        /// <summary>
        /// SN
        /// <para>Length: 4 ~ 18</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string sn
        {
            get
            {
                // An empty serial number becomes null so EmitDefaultValue false leaves it out of
                // written JSON.
                if (string.IsNullOrEmpty(_sn))
                {
                    return null;
                }

                return _sn;
            }
            set
            {
                _sn = value;
            }
        }
        /// <summary>
        /// The length range in the summary is not enforced; any string is stored.
        /// </summary>
        private string _sn;
        /// <summary>
        /// SN
        /// <para>Length: 4 ~ 18</para>
        /// </summary>
        public string Sn
        {
            get
            {
                // Returns the stored text unchanged, so an empty string stays empty instead of
                // becoming null.
                return _sn;
            }
            set
            {
                _sn = value;
            }
        }

        /// <summary>
        /// Model Name
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string modelName
        {
            get
            {
                // Same empty-to-null rule as sn.
                if (string.IsNullOrEmpty(_modelName))
                {
                    return null;
                }

                return _modelName;
            }
            set
            {
                _modelName = value;
            }
        }
        private string _modelName;
        /// <summary>
        /// Model Name
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string ModelName
        {
            get
            {
                return _modelName;
            }
            set
            {
                _modelName = value;
            }
        }

        /// <summary>
        /// OS version
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string osVersion
        {
            get
            {
                // Version text is kept verbatim; it is not parsed or compared here.
                if (string.IsNullOrEmpty(_osVersion))
                {
                    return null;
                }

                return _osVersion;
            }
            set
            {
                _osVersion = value;
            }
        }
        private string _osVersion;
        /// <summary>
        /// OS version
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string OsVersion
        {
            get
            {
                return _osVersion;
            }
            set
            {
                _osVersion = value;
            }
        }

        /// <summary>
        /// MAC Address
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string macAddress
        {
            get
            {
                // Same empty-to-null rule; the MAC text is stored as received, with no format
                // check.
                if (string.IsNullOrEmpty(_macAddress))
                {
                    return null;
                }

                return _macAddress;
            }
            set
            {
                _macAddress = value;
            }
        }
        private string _macAddress;
        /// <summary>
        /// MAC Address
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string MacAddress
        {
            get
            {
                return _macAddress;
            }
            set
            {
                _macAddress = value;
            }
        }

        /// <summary>
        /// Lines per screen
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal string linesPerScreen
        {
            get
            {
                // Screen geometry arrives as text; nothing here converts it to a number.
                if (string.IsNullOrEmpty(_linesPerScreen))
                {
                    return null;
                }

                return _linesPerScreen;
            }
            set
            {
                _linesPerScreen = value;
            }
        }
        /// <summary>
        /// Raw count text, shared by linesPerScreen and LinesPerScreen.
        /// </summary>
        private string _linesPerScreen;
        /// <summary>
        /// Lines per screen
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string LinesPerScreen
        {
            get
            {
                return _linesPerScreen;
            }
            set
            {
                _linesPerScreen = value;
            }
        }

        /// <summary>
        /// Chars per line
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 8)]
        internal string charsPerLine
        {
            get
            {
                // Same empty-to-null rule as linesPerScreen.
                if (string.IsNullOrEmpty(_charsPerLine))
                {
                    return null;
                }

                return _charsPerLine;
            }
            set
            {
                _charsPerLine = value;
            }
        }
        private string _charsPerLine;
        /// <summary>
        /// Chars per line
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string CharsPerLine
        {
            get
            {
                return _charsPerLine;
            }
            set
            {
                _charsPerLine = value;
            }
        }

        /// <summary>
        /// App name
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 9)]
        internal string appName
        {
            get
            {
                // Empty application name becomes null and is not written.
                if (string.IsNullOrEmpty(_appName))
                {
                    return null;
                }

                return _appName;
            }
            set
            {
                _appName = value;
            }
        }
        private string _appName;
        /// <summary>
        /// App name
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string AppName
        {
            get
            {
                return _appName;
            }
            set
            {
                _appName = value;
            }
        }

        /// <summary>
        /// App version
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 10)]
        internal string appVersion
        {
            get
            {
                // Empty application version becomes null and is not written.
                if (string.IsNullOrEmpty(_appVersion))
                {
                    return null;
                }

                return _appVersion;
            }
            set
            {
                _appVersion = value;
            }
        }
        private string _appVersion;
        /// <summary>
        /// App version
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string AppVersion
        {
            get
            {
                return _appVersion;
            }
            set
            {
                _appVersion = value;
            }
        }

        /// <summary>
        /// WIFI MAC
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 11)]
        internal string wifiMac
        {
            get
            {
                // Same empty-to-null rule, applied to the wireless MAC separately from macAddress.
                if (string.IsNullOrEmpty(_wifiMac))
                {
                    return null;
                }

                return _wifiMac;
            }
            set
            {
                _wifiMac = value;
            }
        }
        private string _wifiMac;
        /// <summary>
        /// WIFI MAC
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string WifiMac
        {
            get
            {
                return _wifiMac;
            }
            set
            {
                _wifiMac = value;
            }
        }

        /// <summary>
        /// Touchscreen
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 12)]
        internal string touchscreen
        {
            get
            {
                // Empty touchscreen code becomes null and is not written.
                if (string.IsNullOrEmpty(_touchscreen))
                {
                    return null;
                }

                return _touchscreen;
            }
            set
            {
                _touchscreen = value;
            }
        }
        /// <summary>
        /// String form of the touchscreen state; only the public Touchscreen property interprets
        /// it.
        /// </summary>
        private string _touchscreen;
        /// <summary>
        /// Touchscreen
        /// </summary>
        public TouchscreenStatus Touchscreen
        {
            get
            {
                // Parses the stored string into a TouchscreenStatus on each read, so a null field
                // is what gets parsed when the reply had no such member.
                return POSLinkCommon.Common.ParseStringToTouchscreenStatus(_touchscreen);
            }
            set
            {
                // Replaces the stored string with the converted form of the given status.
                _touchscreen = POSLinkCommon.Common.ParseTouchscreenStatusToString(value);
            }
        }

        /// <summary>
        /// Hardware configuration bitmap
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 13)]
        internal HardwareConfigurationBitmap hardwareConfigurationBitmap
        {
            get
            {
                // Object-valued member, serialized without an empty check because null alone
                // suppresses it.
                return _hardwareConfigurationBitmap;
            }
            set
            {
                _hardwareConfigurationBitmap = value;
            }
        }
        /// <summary>
        /// Shared by both bitmap properties, so they always refer to the same value.
        /// </summary>
        private HardwareConfigurationBitmap _hardwareConfigurationBitmap;
        /// <summary>
        /// Hardware configuration bitmap
        /// </summary>
        public HardwareConfigurationBitmap HardwareConfigurationBitmap
        {
            get
            {
                return _hardwareConfigurationBitmap;
            }
            set
            {
                _hardwareConfigurationBitmap = value;
            }
        }

        /// <summary>
        /// App activated
        /// <para>Y – App is activated</para>
        /// <para>N – App is not activated</para>
        /// <para>Length: 1</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 14)]
        internal string appActivated
        {
            get
            {
                // Empty activation flag becomes null and is not written.
                if (string.IsNullOrEmpty(_appActivated))
                {
                    return null;
                }

                return _appActivated;
            }
            set
            {
                _appActivated = value;
            }
        }
        /// <summary>
        /// Holds the Y or N code from the summary; the typed AppActivated property does the
        /// interpretation.
        /// </summary>
        private string _appActivated;
        /// <summary>
        /// App activated
        /// <para>Y – App is activated</para>
        /// <para>N – App is not activated</para>
        /// <para>Length: 1</para>
        /// </summary>
        public AppActivated AppActivated
        {
            get
            {
                // Computes the AppActivated value from the stored code each time it is read.
                return POSLinkCommon.Common.ParseStringToAppActivated(_appActivated);
            }
            set
            {
                // Assigning a typed value overwrites the stored code with its string form.
                _appActivated = POSLinkCommon.Common.ParseAppActivatedToString(value);
            }
        }

        /// <summary>
        /// 	License expiry
        /// <para>N/A – App is not activated</para>
        /// <para>YYYYMMDD – Date of expiry (e.g.19850909)</para>
        /// <para>Length: NULL or 8</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 15)]
        internal string licenseExpiry
        {
            get
            {
                // Empty expiry becomes null and is not written.
                if (string.IsNullOrEmpty(_licenseExpiry))
                {
                    return null;
                }

                return _licenseExpiry;
            }
            set
            {
                _licenseExpiry = value;
            }
        }
        /// <summary>
        /// Kept as text, either a YYYYMMDD date or N/A per the summary; it is never parsed as a
        /// date, so callers must handle both forms.
        /// </summary>
        private string _licenseExpiry;
        /// <summary>
        /// 	License expiry
        /// <para>N/A – App is not activated</para>
        /// <para>YYYYMMDD – Date of expiry (e.g.19850909)</para>
        /// <para>Length: NULL or 8</para>
        /// </summary>
        public string LicenseExpiry
        {
            get
            {
                // Returns the text as stored, including N/A.
                return _licenseExpiry;
            }
            set
            {
                _licenseExpiry = value;
            }
        }

        /// <summary>
        /// Protocol Flag
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 16)]
        internal string protocolFlag
        {
            get
            {
                // Empty protocol flag becomes null and is not written.
                if (string.IsNullOrEmpty(_protocolFlag))
                {
                    return null;
                }

                return _protocolFlag;
            }
            set
            {
                _protocolFlag = value;
            }
        }
        /// <summary>
        /// String form of the protocol flag behind both properties.
        /// </summary>
        private string _protocolFlag;
        /// <summary>
        /// Protocol Flag
        /// </summary>
        public ProtocolFlag ProtocolFlag
        {
            get
            {
                // Converts the stored string to a ProtocolFlag on each read.
                return POSLinkCommon.Common.ParseStringToProtocolFlag(_protocolFlag);
            }
            set
            {
                _protocolFlag = POSLinkCommon.Common.ParseProtocolFlagToString(value);
            }
        }

        /// <summary>
        /// Peripheral device information
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 17)]
        internal PeripheralDeviceInformation[] peripheralDeviceInformation
        {
            get
            {
                // Arrays need no empty check here; a null array is omitted and an empty array is
                // written as is.
                return _peripheralDeviceInformation;
            }
            set
            {
                _peripheralDeviceInformation = value;
            }
        }
        /// <summary>
        /// The same array object serves both properties.
        /// </summary>
        private  PeripheralDeviceInformation[] _peripheralDeviceInformation;
        /// <summary>
        /// Peripheral device information
        /// </summary>
        public PeripheralDeviceInformation[] PeripheralDeviceInformation
        {
            get
            {
                // Returns the stored array itself, so changes a caller makes to its elements show
                // up in this object.
                return _peripheralDeviceInformation;
            }
            set
            {
                _peripheralDeviceInformation = value;
            }
        }
        /// <summary>
        /// Returns true after copying every field from the parsed reply. Returns false if the
        /// result is not an InitResponse or if any step throws.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                var tool = new Tool();
                // JSON keys must equal the internal property names, such as sn, modelName or
                // peripheralDeviceInformation, since no Name is set on the data members.
                DataContractJsonSerializer oDataContractJsonSerializer = new DataContractJsonSerializer(typeof(InitResponse), tool.GetJsonSerializerSettings());
                // Parses only the bytes JsonResponseMainModule.GetProperty extracts from the
                // buffer.
                MemoryStream ms = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));
                // A separate instance is deserialized; the 'as' cast gives null rather than an
                // exception if its type differs.
                var tempResponse = oDataContractJsonSerializer.ReadObject(ms) as InitResponse;
                if (null!=tempResponse)
                {
                    ResponseCode = tempResponse.ResponseCode;
                    ResponseMessage = tempResponse.ResponseMessage;
                    // Strings are copied as deserialized, including empty strings.
                    Sn = tempResponse.Sn;
                    ModelName = tempResponse.ModelName;
                    OsVersion = tempResponse.OsVersion;
                    MacAddress = tempResponse.MacAddress;
                    LinesPerScreen = tempResponse.LinesPerScreen;
                    CharsPerLine = tempResponse.CharsPerLine;
                    AppName = tempResponse.AppName;
                    AppVersion = tempResponse.AppVersion;
                    WifiMac = tempResponse.WifiMac;
                    // Copying a coded field through its public property parses the temporary's
                    // string and converts it back, so the string kept here is the converted form.
                    Touchscreen = tempResponse.Touchscreen;
                    HardwareConfigurationBitmap = tempResponse.HardwareConfigurationBitmap;
                    AppActivated = tempResponse.AppActivated;
                    LicenseExpiry = tempResponse.LicenseExpiry;
                    ProtocolFlag = tempResponse.ProtocolFlag;
                    // Assigning the array makes this instance share it with the temporary object
                    // rather than copy it.
                    PeripheralDeviceInformation = tempResponse.PeripheralDeviceInformation;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Exceptions are swallowed; properties already copied before the throw keep their
                // new values.
                return false;
            }
        }
    }
}
