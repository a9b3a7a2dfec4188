// Stand-in for the SDK's semi-integration terminal: 008's BaseTerminal (Manage, Form, Device, Ped,
// Payload) plus the Transaction and Report groups that 002's JalreraTerminalClient calls.
using System.Collections.Generic;
using POSLinkAdmin;
using POSLinkCommon;
using POSLinkCore.CommunicationSetting;

namespace POSLinkSemiIntegration
{
    public class Terminal : BaseTerminal
    {
        // BaseTerminal keeps its transport private, so the payment groups get their own one on the
        // same setting; status and cancel follow whichever is running.
        private readonly Communication _communication;
        private volatile bool _running;

        internal Terminal(CommunicationSetting setting) : base(setting)
        {
            _communication = new Communication(setting);
            Transaction = new global::POSLinkSemiIntegration.Transaction.Transaction(this);
            Report = new global::POSLinkSemiIntegration.Report.Report(this);
        }

        public global::POSLinkSemiIntegration.Transaction.Transaction Transaction { get; }

        public global::POSLinkSemiIntegration.Report.Report Report { get; }

        public override int GetReportStatus()
        {
            return _running ? _communication.GetReportStatus() : base.GetReportStatus();
        }

        public override void Cancel()
        {
            base.Cancel();
            _communication.SetCancelFlag(true);
        }

        internal static void ChangeLog(POSLinkCore.LogSetting setting)
        {
            ChangeLogSetting(setting);
        }

        /// <summary>
        /// Sends one frame and returns the reply frame when the exchange succeeded.
        /// </summary>
        internal ExecutionResult Send(byte[] frame, out byte[] reply)
        {
            reply = null;
            ExecutionResult result = new ExecutionResult();
            _running = true;
            try
            {
                List<byte[]> replies;
                InternalExecutionResult exchange = _communication.DoProcess(new List<byte[]> { frame }, out replies);
                result.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(exchange));
                if (result.GetErrorCode() == ExecutionResult.Code.Ok)
                {
                    reply = replies[0];
                }
            }
            finally
            {
                _running = false;
            }
            return result;
        }
    }
}
