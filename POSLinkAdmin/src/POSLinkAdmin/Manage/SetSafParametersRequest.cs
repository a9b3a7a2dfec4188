namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for SetSafParameters, explicit state fields are required
    /// </summary>
    public class SetSafParametersRequest
    {
        /// <summary>
        /// 0 = Enable / Auto upload
        /// 1 = Disable 
        /// 2 = Offline mode (Out of coverage area)
        /// </summary>
        public SafMode SafMode { get; set; }
        /// <summary>
        /// SAF upload mode:
        /// <para>0 = Modify
        /// </para>
        /// 1 = upload all SAF at once
        /// </summary>
        public SafUploadMode UploadMode { get; set; }
        /// <summary>
        /// Delete SAF confirmation setting:
        /// 0 = Prompt user and Complete transaction
        /// 1 = Prompt user and Not complete transaction
        /// 2 = Prompt and Complete, if Token is prompt,if user select no,will not prompt token
        /// 3 = Prompt and Not complete, if Token is prompt,if user select no,will not prompt token
        /// 4 = No prompt and Not complete transaction
        /// Range 0 to 4.
        /// </summary>
        public DeleteSafConfirmation DeleteSafConfirmation { get; set; }
        /// <summary>
        /// <para>SAF upload indicator on auto upload:</para>
        /// 0 = Display
        /// 1 = Not display
        /// </summary>
        public SafUploadIndicator SafUploadIndicator { get; set; }
        /// <summary>
        /// Total ceiling SAF dollar amount allowed
        /// </summary>
        public string TotalCeilingAmount { get; set; }
        /// <summary>
        /// Automatically upload store and forward transaction within designated intervals
        /// 0 ~ 300 units of minutes
        /// </summary>
        public string AutoUploadIntervalTime { get; set; }
        /// <summary>
        /// Maximum number of transactions allowed in store and forward.
        /// 0 ~ 999
        /// </summary>
        public string MaxNumber { get; set; }
        /// <summary>
        /// Optional, this information will be used in the Store and Forward transactions for offline processing 
        /// </summary>
        public OfflineInformation OfflineInformation { get; set; }
        /// <summary>
        /// <para>Contains one or more sets of store and forward dollar amount ceiling configured for credit card brands that are accepted by the merchant's share.The parameter consists of CardName and max_amount.</para> 
        /// <para>Can combine using "&amp;&amp;", It cannot be longer than 10 groups, if fields are empty,Use spaces to fill</para>
        /// <para>Format : CreditType1 &amp;amt;&amp;amt; MacAmount1 CreditType2 &amp;&amp; MacAmount2</para>
        /// <para>Maximum ceiling per card type is 99999999</para>
        /// <para>The card brand with maximum ceiling values is defined as following:</para>
        /// <para>01=Visa, 02=Master, 03=Diner, 04=JCB, 05=AMEX, 06=QueCard, 07=VisaDebit, 08=BankCardDebit, 17=DFS,</para>
        /// <para>18=ACBA, 20=UPI, 21=Sacombank, 22=ANZ, 23=Techcombank, 24=Vietcombank, 25=Eximbank</para>
        /// <para>If CeilingAmountPerCardType is "", maximum ceiling will be set to 50000</para>
        /// <para>Example: "06 000020000 &amp;&amp; 05 000020000 &amp;&amp; 04 025642640 &amp;&amp; 02 029999999&amp;&amp; 03 000030000538761997"</para>
        /// </summary>
        public CardAmount[] CeilingAmountPerCardType { get; set; } = new CardAmount[0];
        /// <summary>
        /// <para>When TransactionAmount to be added in the ACBA for that specific card type exceeds the Halo, the Store and Forward transactions will be declined automatically. Each card type has a Halo parameter and SAF transactions by those card type will stop if halo exceeds on that specific CardType. </para>
        /// <para>Halo amount per CardType will be constrained to its maximum ceiling amount that defined in CeilingAmount. If CardType are matching, the Halo will not be able to exceed its ceiling amount. Maximum ceiling per each Card type is 99999999.</para>
        /// <para>Can combine using "&amp;&amp;", It cannot be longer than 10 groups, if fields are empty,Use spaces to fill. </para>
        /// <para>Format: CardType1 &amp;&amp; HaloAmount1 CardType2 &amp;&amp; HaloAmount2.</para>
        /// <para>Example: "06 000020000 &amp;&amp; 05 000020000 &amp;&amp; 04 025642640 &amp;&amp; ...&amp;&amp; 03 000030000538761997.</para>
        /// </summary>
        public CardAmount[] HaloPerCardType { get; set; } = new CardAmount[0];




    }
}
