// StyleCop: suppress reason = "File has many public members.".
// StyleCop: suppress documentation reason = "File has undocumentated parameters/return value.".
// StyleCop: suppress readonly reason = "File uses constants which should not be readonly.".

using System.Runtime.InteropServices;

namespace POSLinkAdmin
{
	/// <summary>
	/// Object which can be used to check if any errors have occurred during execution of some methods.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[Guid("6917E2F9-2C92-4A8F-A050-E41C0D2FC56F")]
	public class ExecutionResult
	{
		/// <summary>
		/// The numeric values are part of the COM interface, so existing members must keep their
		/// numbers.
		/// </summary>
		[ComVisible(true), Guid("4D885BC4-9699-42B8-8439-84937596383D")]
		public enum Code
		{
            /// <summary>
            /// If executing commands does not succeed, The value of ExecutionResult is Code.UnknownError.
            /// </summary>
            UnknownError = -1,
			Ok = 0,
			RecvAckTimeout = 1,
			RecvDataTimeout = 2,
			ConnectError = 3,
			SendDataError = 4,
			RecvAckError = 5,
			RecvDataError = 6,
			ExceptionalHttpStatusCode = 7,
			LrcError = 8,
			PackRequestError = 9,
			RequestDataIsNull = 10,
			UnpackResponseError = 11,
		}

		/// <summary>
		/// Creates an ExecutionResult object.
		/// </summary>
		public ExecutionResult()
		{
			// Starts as UnknownError, so a result that is never set still reads as a failure. Ok
			// has to be set explicitly.
			_errorCode = Code.UnknownError;
		}

		/// <summary>
		/// return _errorCode variable.
		/// </summary>
		/// <returns>The value of ExecutionResult.</returns>
		public Code GetErrorCode()
		{
			return _errorCode;
		}

		/// <summary>
		/// Change _errorCode variable.
		/// </summary>
		public void SetErrorCode(Code code)
		{
			_errorCode = code;
		}

		private Code _errorCode;
	}
}
