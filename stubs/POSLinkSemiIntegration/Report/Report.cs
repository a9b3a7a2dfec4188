// Stand-in for the SDK's local detail report (R02) that 002's JalreraTerminalClient calls to find a
// saved transaction by reference or record number.
using POSLinkAdmin;
using POSLinkAdmin.Const;
using POSLinkCommon;
using POSLinkSemiIntegration.Const;
using POSLinkSemiIntegration.Util;

namespace POSLinkSemiIntegration.Report
{
    public class Report
    {
        private readonly Terminal _terminal;

        internal Report(Terminal terminal)
        {
            _terminal = terminal;
        }

        /// <summary>
        /// Request fields: EDC type, result type, record number, ECR reference, original reference,
        /// last transaction. Reply fields: response code, message, total records, record number, EDC
        /// type, transaction type, host, amounts, account, trace, eWIC.
        /// </summary>
        public ExecutionResult LocalDetailReport(LocalDetailReportRequest request, out LocalDetailReportResponse response)
        {
            response = null;
            ExecutionResult result;
            if (request == null)
            {
                result = new ExecutionResult();
                result.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return result;
            }
            byte[] frame = Wire.Frame("R02",
                Common.ParseEdcTypeToString(request.EdcType),
                Common.ToCode(request.TransactionResultType),
                request.RecordNumber,
                request.EcrReferenceNumber,
                request.OriginalReferenceNumber,
                Common.ToCode(request.LastTransaction));
            byte[] reply;
            result = _terminal.Send(frame, out reply);
            if (result.GetErrorCode() != ExecutionResult.Code.Ok)
            {
                return result;
            }
            string[] fields = Wire.Fields(reply, 13);
            if (fields == null)
            {
                return result;
            }
            response = new LocalDetailReportResponse
            {
                ResponseCode = fields[2],
                ResponseMessage = fields[3],
                TotalRecord = fields[4],
                RecordNumber = fields[5],
                EdcType = Common.ParseStringToEdcType(fields[6]),
                TransactionType = Common.ParseStringToTransactionType(fields[7]),
                HostInformation = Wire.Host(fields[8]),
                AmountInformation = Wire.Amount(fields[9]),
                AccountInformation = Wire.Account(fields[10]),
                TraceInformation = Wire.TraceReply(fields[11]),
                EwicInformation = Wire.EwicReply(fields[12])
            };
            return result;
        }
    }

    public class LocalDetailReportRequest : Request
    {
        public string EcrReferenceNumber { get; set; }
        public EdcType EdcType { get; set; }
        public TransactionResultType TransactionResultType { get; set; }
        public string RecordNumber { get; set; }
        public string OriginalReferenceNumber { get; set; }
        public LastTransaction LastTransaction { get; set; }
    }

    public class LocalDetailReportResponse : Response
    {
        public string TotalRecord { get; set; }
        public string RecordNumber { get; set; }
        public TransactionType TransactionType { get; set; }
        public EdcType EdcType { get; set; }
        public AmountResponse AmountInformation { get; set; }
        public TraceResponse TraceInformation { get; set; }
        public HostInformationResponse HostInformation { get; set; }
        public AccountResponse AccountInformation { get; set; }
        public EwicInformationResponse EwicInformation { get; set; }
    }
}
