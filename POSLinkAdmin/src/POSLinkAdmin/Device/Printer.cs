using System.Collections.Generic;
using POSLinkCommon;
using POSLinkCommon.Device;
using POSLinkAdmin.Const;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;

namespace POSLinkAdmin.Device
{
    /// <summary>
    /// Class Printer
    /// </summary>
    [ComVisible(true)]
    [Guid("90A0BCD3-F23D-452C-9DC6-06F23C3153E4")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Printer
    {
        /// <summary>
        /// Shared connection to the terminal; Print sends through it and does not open or close it.
        /// </summary>
        private Communication _communication;
        /// <summary>
        /// Only stored here; Print never reads it, so the frame sent does not depend on this flag.
        /// </summary>
        private int _protocalFlag;

        internal Printer(Communication communication, int protocalFlag = 0)
        {
            _communication = communication;
            _protocalFlag = protocalFlag;
        }

        /// <summary>
        /// Prints out information on the Printer peripheral
        /// This command is used to print the information (text, graphics, or barcodes) on the receipt printer.
        /// </summary>
        /// <param name="request">Instance of Request class contains properties used to Print</param>
        /// <param name="response">Instance of Response class contains properties used to Print</param>
        /// <returns>Instance of ExecutionResult class indicates status of command Print</returns>
        public ExecutionResult Print(PrinterRequest request, out PrinterResponse response)
        {
            response = new PrinterResponse();

            if (request == null)
            {
                ExecutionResult executionResult = new ExecutionResult();
                executionResult.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return executionResult;
            }

            // One request frame is sent, and the unpack below reads only the first received frame.
            List<byte[]> listToPost = new List<byte[]> { PrinterPacker.Pack(request) };

            List<byte[]> recevData;

            InternalExecutionResult internalExecutionResult = _communication.DoProcess(listToPost, out recevData);
            
            ExecutionResult executionResult2 = new ExecutionResult();
            // The transport result is mapped to an admin code, so a send or receive failure
            // returns before any reply is parsed.
            executionResult2.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(internalExecutionResult));
            
            // The reply is read only on success; on any other code the caller keeps the empty
            // response created at the start, never null.
            if (executionResult2.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // This assumes a successful exchange yields at least one received frame. A failed
                // unpack leaves the returned response's fields unset while the code still reports
                // success.
                response = PrinterUnpacker.UnPack(recevData[0]);
            }

            return executionResult2;
        }
    }
}
