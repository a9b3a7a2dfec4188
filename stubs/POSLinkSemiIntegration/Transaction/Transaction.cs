// Stand-in for the SDK's payment commands that 002's JalreraTerminalClient calls: credit (T00),
// debit (T02) and EBT/eWIC (T04). Requests are packed with 008's AmountPacker and framing; replies
// are read field by field (see Wire).
using POSLinkAdmin;
using POSLinkAdmin.Const;
using POSLinkAdmin.Util;
using POSLinkCommon;
using POSLinkCommon.Util;
using POSLinkSemiIntegration.Util;

namespace POSLinkSemiIntegration.Transaction
{
    public class Transaction
    {
        private readonly Terminal _terminal;

        internal Transaction(Terminal terminal)
        {
            _terminal = terminal;
        }

        public ExecutionResult DoCredit(DoCreditRequest request, out DoCreditResponse response)
        {
            response = null;
            if (request == null)
            {
                return RequestNull();
            }
            byte[] reply;
            ExecutionResult result = _terminal.Send(Pack("T00", request, request.HostInformation, null), out reply);
            if (result.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                response = Unpack(reply, new DoCreditResponse());
            }
            return result;
        }

        public ExecutionResult DoDebit(DoDebitRequest request, out DoDebitResponse response)
        {
            response = null;
            if (request == null)
            {
                return RequestNull();
            }
            byte[] reply;
            ExecutionResult result = _terminal.Send(Pack("T02", request, null, null), out reply);
            if (result.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                response = Unpack(reply, new DoDebitResponse());
            }
            return result;
        }

        public ExecutionResult DoEbt(DoEbtRequest request, out DoEbtResponse response)
        {
            response = null;
            if (request == null)
            {
                return RequestNull();
            }
            byte[] reply;
            ExecutionResult result = _terminal.Send(Pack("T04", request, null, request), out reply);
            if (result.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                response = Unpack(reply, new DoEbtResponse());
                string[] fields = Wire.Fields(reply, 10);
                if (response != null)
                {
                    response.EwicInformation = Wire.EwicReply(fields[9]);
                }
            }
            return result;
        }

        private static ExecutionResult RequestNull()
        {
            ExecutionResult result = new ExecutionResult();
            result.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
            return result;
        }

        /// <summary>
        /// Fields: transaction type, amounts, account, trace, cashier, host, behavior, eWIC.
        /// </summary>
        private static byte[] Pack(string command, PaymentRequest request, HostInformationRequest host, DoEbtRequest ebt)
        {
            return Wire.Frame(command,
                Common.ParseTransactionTypeToString(request.TransactionType),
                AmountPacker.Pack(request.AmountInformation),
                ebt == null || ebt.AccountInformation == null ? "" : Common.ToCode(ebt.AccountInformation.EbtType),
                Wire.Trace(request.TraceInformation),
                request.CashierInformation == null ? "" : request.CashierInformation.ClerkId,
                host == null ? "" : host.AuthorizationCode,
                Wire.Behavior(request.TransactionBehavior),
                ebt == null ? "" : Wire.Ewic(ebt.EwicInformation));
        }

        /// <summary>
        /// Reply fields: response code, message, host, transaction type, amounts, account, trace
        /// (and eWIC for EBT). Null when the reply is too short.
        /// </summary>
        private static T Unpack<T>(byte[] reply, T response) where T : PaymentResponse
        {
            string[] fields = Wire.Fields(reply, 10);
            if (fields == null)
            {
                return null;
            }
            response.ResponseCode = fields[2];
            response.ResponseMessage = fields[3];
            response.HostInformation = Wire.Host(fields[4]);
            response.TransactionType = Common.ParseStringToTransactionType(fields[5]);
            response.AmountInformation = Wire.Amount(fields[6]);
            response.AccountInformation = Wire.Account(fields[7]);
            response.TraceInformation = Wire.TraceReply(fields[8]);
            return response;
        }
    }

    /// <summary>
    /// What the credit, debit and EBT requests share.
    /// </summary>
    public abstract class PaymentRequest : Request
    {
        public TransactionType TransactionType { get; set; }
        public AmountRequest AmountInformation { get; set; }
        public TraceRequest TraceInformation { get; set; }
        public CashierRequest CashierInformation { get; set; }
        public TransactionBehaviorRequest TransactionBehavior { get; set; }
    }

    public class DoCreditRequest : PaymentRequest
    {
        public HostInformationRequest HostInformation { get; set; }
    }

    public class DoDebitRequest : PaymentRequest
    {
    }

    public class DoEbtRequest : PaymentRequest
    {
        public AccountRequest AccountInformation { get; set; }
        public EwicInformationRequest EwicInformation { get; set; }
    }

    /// <summary>
    /// What the credit, debit and EBT replies share.
    /// </summary>
    public abstract class PaymentResponse : Response
    {
        public TransactionType TransactionType { get; set; }
        public AmountResponse AmountInformation { get; set; }
        public TraceResponse TraceInformation { get; set; }
        public HostInformationResponse HostInformation { get; set; }
        public AccountResponse AccountInformation { get; set; }
    }

    public class DoCreditResponse : PaymentResponse
    {
    }

    public class DoDebitResponse : PaymentResponse
    {
    }

    public class DoEbtResponse : PaymentResponse
    {
        public EwicInformationResponse EwicInformation { get; set; }
    }
}
