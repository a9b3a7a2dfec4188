namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for PrintBatchReport, all fields are required Data must be set correctly
    /// </summary>
    public class PrintBatchReportRequest
    {
        /// <summary>
        /// Print the batch report depending on the batch number or print with the current batch
        /// </summary>
        public string BatchNumber { get; set; } = "";

        /// <summary>
        /// 0 = Print with current Batch Report
        /// 1 = Print with Batch Report Using Batch Number
        /// </summary>
        public BatchReportPrintFlag PrintFlag { get; set; }


    }
}
