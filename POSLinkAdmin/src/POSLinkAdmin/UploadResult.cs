// StyleCop: suppress reason = "File has many public members.".
// StyleCop: suppress documentation reason = "File has undocumentated parameters/return value.".
// StyleCop: suppress readonly reason = "File uses constants which should not be readonly.".

using System.Runtime.InteropServices;

namespace POSLinkAdmin
{
	/// <summary>
	/// An object that is returned by the Upload method which reports the errors.
	/// </summary>
	[ComVisible(true)]
	[Guid("4CA433DD-0A04-4D0E-AAF1-727B99CCEE08")]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class UploadResult
	{
		[ComVisible(true), Guid("1D0736BE-82B1-4582-AFCD-B4E370678E01")]
		public enum POSLinkErrorCode
		{
			Ok = 0,
			SftpConnectError = 1,
			UploadDataError = 2,
			NoDataToUpload = 3,
			SftpParameterNotReceived = 4,
		}

		[ComVisible(true), Guid("67C54025-DDEF-4B1F-9276-45AFCB60292D")]
		public enum TerminalErrorCode
		{
			Ok = 0,
			CommunicationError = 1,
			Abort = 2,
			ConnectError = 3,
			UnknownError = 4,
			SftpCommunicationError = 5,
			NoDataToUpload = 6,
		}
		
		/// <summary>
		/// The array index equals the enum value: "0" is Ok and "" at index 4 is
		/// SftpParameterNotReceived. Array length must cover every enum member, or the setter
		/// throws.
		/// </summary>
		internal static readonly string[] POSLinkErrorCodeParseArray = new string[] { "0", "1", "2", "3", "" };

		/// <summary>
		/// Any string not in the array, null included, maps to Ok. The loop does not break, but the
		/// entries are distinct, so at most one matches.
		/// </summary>
		internal static POSLinkErrorCode ParseStringToPOSLinkErrorCode(string type)
		{
			POSLinkErrorCode responseCode = POSLinkErrorCode.Ok;
			for (int i = 0; i < POSLinkErrorCodeParseArray.Length; i++)
			{
				if (type == POSLinkErrorCodeParseArray[i])
				{
					responseCode = (POSLinkErrorCode)i;
				}
			}

			return responseCode;
		}

		/// <summary>
		/// Casts the enum straight to an index, so a value outside 0..4 throws
		/// IndexOutOfRangeException.
		/// </summary>
		internal static string ParsePOSLinkErrorCodeToString(POSLinkErrorCode type)
		{
			return POSLinkErrorCodeParseArray[(int)type];
		}
		
		/// <summary>
		/// The array index equals the TerminalErrorCode value, so "4" is UnknownError.
		/// </summary>
		internal static readonly string[] TerminalErrorCodeParseArray = new string[] { "0", "1", "2", "3", "4", "5", "6" };

		/// <summary>
		/// As with the POSLink parser, an unknown or null string maps to Ok.
		/// </summary>
		internal static TerminalErrorCode ParseStringToTerminalErrorCode(string type)
		{
			TerminalErrorCode responseCode = TerminalErrorCode.Ok;
			for (int i = 0; i < TerminalErrorCodeParseArray.Length; i++)
			{
				if (type == TerminalErrorCodeParseArray[i])
				{
					responseCode = (TerminalErrorCode)i;
				}
			}

			return responseCode;
		}

		internal static string ParseTerminalErrorCodeToString(TerminalErrorCode type)
		{
			return TerminalErrorCodeParseArray[(int)type];
		}

		/// <summary>
		/// Indicated if uploading has succeeded.
		/// </summary>
        public bool IsSuccessful { get; set; }

		/// <summary>
		/// The error code reported by POSLink API.
		/// </summary>
		public POSLinkErrorCode POSLinkUploadErrorCode
		{
			get
			{
				return ParseStringToPOSLinkErrorCode(_posLinkUploadErrorCode);
			}

			set
			{
				_posLinkUploadErrorCode = ParsePOSLinkErrorCodeToString(value);
			}
		}

		/// <summary>
		/// The error code stored in the terminal.
		/// </summary>
		public TerminalErrorCode TerminalUploadErrorCode
		{
			get
			{
				return ParseStringToTerminalErrorCode(_terminalUploadErrorCode);
			}

			set
			{
				_terminalUploadErrorCode = ParseTerminalErrorCodeToString(value);
			}
		}

		/// <summary>
		/// This method is only for serialization.
		/// </summary>
		internal string posLinkUploadErrorCode
		{
			get
			{
				return _posLinkUploadErrorCode;
			}

			set
			{
				_posLinkUploadErrorCode = value;
			}
		}

		internal string terminalUploadErrorCode
		{
			get
			{
				return _terminalUploadErrorCode;
			}

			set
			{
				_terminalUploadErrorCode = value;
			}
		}

		/// <summary>
		/// Represents the terminal's serial number.
		/// </summary>
		public string Sn { get; set; }

		/// <summary>
		/// Create an UploadResult object, and the initial state of IsSuccessful is false, the initial value of POSLinkUploadErrorCode is SftpParameterNotReceived, the initial value of TerminalUploadErrorCode is UnknownError.
		/// </summary>
		public UploadResult()
		{
			IsSuccessful = false;
			// "" parses to SftpParameterNotReceived and "4" to UnknownError, matching the summary
			// above.
			_posLinkUploadErrorCode = "";
			_terminalUploadErrorCode = "4";
			Sn = "";
		}

		private string _posLinkUploadErrorCode;
		private string _terminalUploadErrorCode;
	}
}
