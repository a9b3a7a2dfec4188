/*
 * Carries the status of one internal operation as a single code, alongside the enum of possible
 * codes and a set of fixed message strings. The code is written with SetErrorCode and read with
 * GetErrorCode; ExecutionResultTools reads it to build the public result code.
 */
namespace POSLinkCommon
{
    internal class InternalExecutionResult
    {
        internal enum Code
        {
            /// <summary>
            /// UnknownError sits at -1, so the zero value of the enum is Ok rather than an error.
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
            UnpackResponseError = 10,
        }

        /// <summary>
        /// These texts are not looked up from the code anywhere in this class; the success text is
        /// named Succ, not Ok.
        /// </summary>
        internal static class Message
        {
            public const string Succ = "Process Success";
            public const string RecvAckTimeout = "Recv Ack Timeout";
            public const string RecvDataTimeout = "Recv Data Timeout";
            public const string ConnectError = "Connect Error";
            public const string SendDataError = "Send Data Error";
            public const string RecvAckError = "Recv Ack Error";
            public const string RecvDataError = "Recv Data Error";
            public const string ExceptionalHttpStatusCode = "Exceptional Http Status Code";
            public const string LrcError = "Lrc Error";
            public const string PackRequestError = "Pack Request Error";
            public const string UnknownError = "Unknown Error";
            public const string UnpackResponseError = "Unpack Response Error";
        }

        /// <summary>
        /// Starts as default(Code), which is 0 and therefore Ok, until SetErrorCode is called.
        /// </summary>
        Code _code;

        internal Code GetErrorCode()
        {
            return _code;
        }

        internal void SetErrorCode(Code code)
        {
            _code = code;
        }

    }
}
