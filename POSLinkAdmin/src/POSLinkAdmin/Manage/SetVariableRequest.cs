namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for SetVariable, explicit state fields are required
    /// </summary>
    public class SetVariableRequest
    {
        /// <summary>
        /// SetVariable AUG(Credit / Debit = Both)
        /// </summary>
        public EdcType EdcType { get; set; }


        /// <summary>
        /// Variable 1 Reference Name
        /// </summary>
        public string VariableName1 { get; set; } = "";
        /// <summary>
        ///  Variable 1 Value
        /// </summary>
        public string VariableValue1 { get; set; } = "";
        /// <summary>
        ///  Variable 2 Reference Name
        /// </summary>
        public string VariableName2 { get; set; } = "";
        /// <summary>
        ///  Variable 2 Value
        /// </summary>
        public string VariableValue2 { get; set; } = "";
        /// <summary>
        ///  Variable 3 Reference Name
        /// </summary>
        public string VariableName3 { get; set; } = "";
        /// <summary>
        ///  Variable 3 Value
        /// </summary>
        public string VariableValue3 { get; set; } = "";


        /// <summary>
        ///  Variable 4 Reference Name
        /// </summary>
        public string VariableName4 { get; set; } = "";
        /// <summary>
        ///  Variable 4 Value
        /// </summary>
        public string VariableValue4 { get; set; } = "";
        /// <summary>
        ///  Variable 5 Reference Name
        /// </summary>
        public string VariableName5 { get; set; } = "";
        /// <summary>
        ///  Variable 5 Value
        /// </summary>
        public string VariableValue5 { get; set; } = "";
        /// <summary>
        /// If the POS needs to query multiple brands of merchant IDs and terminal IDs. you need to set this field.
        /// </summary>
        public MultiMerchant MultiMerchant { get; set; }


    }
}
