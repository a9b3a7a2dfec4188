/*
 * Holds terminal response codes and message texts as readonly string fields, for callers to
 * compare against what a Response carries. ResponseCode names each code string, such as Ok for
 * "000000"; where it holds a group object instead of a string, that group's fields are message
 * texts rather than codes. ResponseCodeEmv holds an EMV group under its own field. Every value is
 * an instance field set by an initializer, so a caller must construct ResponseCode or
 * ResponseCodeEmv before reading anything. No matching is done here; the comparison happens
 * wherever these fields are read.
 */
using System.Runtime.Serialization;

namespace POSLinkAdmin
{
	/// <summary>
	/// Each group class carries [DataContract] but none of its fields has [DataMember], and
	/// DataContractSerializer writes only marked members, so an instance serializes as an empty
	/// object. The texts exist only as field initializers.
	/// </summary>
	[DataContract]
	public class Code100004
	{
		/// <summary>
		/// A comparison with == or string.Equals is exact and case-sensitive, so a message such as
		/// "Unsupport Trans" would not equal UnsupportTransaction. The text must match character
		/// for character, spacing included.
		/// </summary>
		public readonly string UnsupportTransaction = "UNSUPPORT TRANS";
		public readonly string UnsupportOriginalTransactionType = "UNSUPPORT ORIGINAL TRANSACTION TYPE";
		public readonly string UnsupportTransactionType = "UNSUPPORT TRANSACTION TYPE";
	}

	[DataContract]
	public class Code100010
	{
		public readonly string CommError = "COMM ERROR";
		/// <summary>
		/// The closing period belongs to the text, so a message without it is not equal to this
		/// field.
		/// </summary>
		public readonly string TerminalOfflinePinNotAvailable = "TERMINAL OFFLINE. PIN NOT AVAILABLE.";
	}

	[DataContract]
	public class Code100014
	{
		/// <summary>
		/// Four distinct texts share one group, so the code value alone does not say which of these
		/// conditions occurred.
		/// </summary>
		public readonly string SetVarError = "SET VAR ERROR";
		public readonly string InvalidVarValue = "INVALID VAR VALUE";
		public readonly string PleaseSetVar = "PLEASE SET VAR";
		public readonly string InvalidDataEntry = "INVALID DATA ENTRY";
	}

	[DataContract]
	public class Code100020
	{
		public readonly string SwipeError = "SWIPE ERROR";
		public readonly string CannotAdjust = "CANNOT ADJUST";
	}

	[DataContract]
	public class Code100021
	{
		public readonly string AlreadyVoided = "ALREADY VOIDED";
		/// <summary>
		/// The period is part of the stored abbreviation and must appear in the compared text.
		/// </summary>
		public readonly string AlreadyCompleted = "ALREADY COMPL.";
	}

	[DataContract]
	public class Code100023
	{
		/// <summary>
		/// This UnknownError is the message text "UNKNOWN ERROR" inside the group.
		/// ResponseCode.UnknownError is a different field holding the code "101116", and
		/// ExecutionResult.Code.UnknownError is an enum value of -1. The three share a name but are
		/// separate values.
		/// </summary>
		public readonly string UnknownError = "UNKNOWN ERROR";
		public readonly string UserAborted = "USER ABORTED";
		public readonly string CannotReversal = "CANNOT REVERSAL";
		public readonly string CannotVoid = "CANNOT VOID";
		public readonly string DeleteTransactionFailed = "DELETE TRANS. FAILED";
		public readonly string MultipleRecordsFound = "MULTIPLE RECORDS FOUND";
		public readonly string NotFound = "NOT FOUND";
	}

	[DataContract]
	public class Code100033
	{
		public readonly string SwipeEntryDisabled = "SWIPE ENTRY DISABLED";
		public readonly string ManualEntryDisabled = "MANUAL ENTRY DISABLED";
	}

	[DataContract]
	public class Code100101
	{
		public readonly string HostVarNameNotSet = "HOST [var name] NOT SET";
		public readonly string HostReceiveError = "HOST RECEIVE ERROR";
	}

	[DataContract]
	public class Code104000
	{
		/// <summary>
		/// Code104000 is the last field declared in ResponseCode, so its texts are reached through
		/// that field.
		/// </summary>
		public readonly string LocationAccessDenied = "LOCATION ACCESS DENIED";
		public readonly string DeviceCallAccessDenied = "DEVICE CALL ACCESS DENIED";
	}

	/// <summary>
	/// Most texts begin with a number and a separator. Some use an ASCII hyphen, as in "1-Chip
	/// Malfunction", and others an en dash, as in "4–Chip Error". An exact comparison treats these
	/// as different characters, so the separator must match as stored.
	/// </summary>
	[DataContract]
	public class EmvCode100003
	{
		public readonly string IcCardResetFailed = "1-Chip Malfunction";
		public readonly string IcCardResetFailedForReadError = "2-Chip Read Error";
		public readonly string IcCardBlocked = "3-Chip Blocked";
		public readonly string ReturnCodeOfIcCardCommandError = "4–Chip Error";
		public readonly string EmvApplicationIsBlocked = "5–Chip Blocked";
		public readonly string NoMatchingEmvApplicationInTheIcCard = "6–Chip Not Accepted";
		public readonly string UserAbort = "7–User Abort";
		public readonly string UserTimeout = "8–User Timeout";
		public readonly string IcCardDataError = "9–Data Error";
		public readonly string TransactionIsNotAccepted = "10–Chip Not Accepted";
		public readonly string TransactionReject = "11-Chip Reject";
		public readonly string CapkKeyExpired = "12–CAPK Expired";
		public readonly string PinPadError = "13–PIN Pad Error or 14–PIN Pad Error";
		/// <summary>
		/// Several fields share the words "General Error" and differ only in their leading number.
		/// For example, "15–General Error" is KeyVerifySumIncorrect and "16–General Error" is
		/// UnableToFindAppointedDataElement, so the whole text has to be compared to tell them
		/// apart.
		/// </summary>
		public readonly string KeyVerifySumIncorrect = "15–General Error";
		public readonly string UnableToFindAppointedDataElement = "16–General Error";
		public readonly string NoDataInTheAppointedDataElement = "17–General Error";
		public readonly string MemoryIsOverflow = "18–General Error";
		public readonly string NoTransactionLogPresent = "19–General Error";
		public readonly string AppointedLogDoesNotExist = "20–General Error";
		public readonly string AppointedLabelDoesNotExist = "21–General Error";
		public readonly string Receive6985InGpoResponse = "22-Chip Error";
		/// <summary>
		/// ContactlessNotAccepted and TryAnotherCard both read "Tap Not Accepted" and differ only
		/// by the leading 23 or 28.
		/// </summary>
		public readonly string ContactlessNotAccepted = "23–Tap Not Accepted";
		public readonly string EmvFileError = "24–General Error";
		public readonly string MustTerminateTheTransaction = "25–Tap Terminated";
		public readonly string ContactlessFailed = "26–Tap General Error";
		public readonly string TransactionShouldBeDeclinedByDevices = "27-Tap Decline";
		public readonly string TryAnotherCard = "28–Tap Not Accepted";
		public readonly string EmvParameterError = "30–Param Error";
		public readonly string InternationalTransaction = "31–Tap General Error";
		public readonly string Wave2DdaResponseTLVFormatError = "32–Tap General Error";
		public readonly string UsCard = "33–Tap General Error";
		public readonly string NeedToUseIcCardForTheTransaction = "34–Tap General Error";
		public readonly string NeedToRedoTheEmvApplicationSelect = "35–Tap General Error";
		public readonly string ContactlessIcCardHasExpired = "36–Card Expired";
		public readonly string NoApplicationIsSupported = "37–Tap General Error";
		public readonly string ContactlessPboc = "38–Tap General Error";
		public readonly string CvmResultInDeclineForAe = "39–Tap CVM Fail";
		public readonly string CommandResponseWith6986 = "40–See Phone";
		public readonly string TheLastReadRecordCommandError = "41–Tap General Error";
		public readonly string WrongOrderApiCalls = "42–Tap General Error";
		public readonly string TryTapAgain = "48–Tap General Error";
		public readonly string OfflineDeclined = "49-Offline Declined";
		/// <summary>
		/// PinPadTimeout, PinPadFailure and GeneralContactlessError carry no leading number, unlike
		/// most texts in this group.
		/// </summary>
		public readonly string PinPadTimeout = "PIN Pad Timeout";
		public readonly string PinPadFailure = "PIN Pad Failure";
		public readonly string ContactlessOfflineDeclined = "105-Declined";
		public readonly string TooManyCardsPresent = "108-Too many cards present";
		/// <summary>
		/// Spaces surround the dash in this text, unlike the other numbered texts, and the
		/// comparison must include them.
		/// </summary>
		public readonly string ChipReadError = "202 – Chip Read Error, Card Removed Too Early";
		public readonly string GeneralContactlessError = "CLSS ERROR";
	}

	/// <summary>
	/// Initializers run in declaration order whenever an instance is created. Each ResponseCode
	/// therefore gets its own fresh group objects, and two instances never share a group object.
	/// </summary>
	[DataContract]
	public class ResponseCode
	{
		/// <summary>
		/// ResponseCode fields are six-digit strings compared as text, so "000000" and a numeric 0
		/// are not interchangeable. A caller accepting more than one approving value, such as Ok
		/// and ApprovedOffline, must test each one; no field here groups them.
		/// </summary>
		public readonly string Ok = "000000";
		public readonly string ApprovedOffline = "000001";
		public readonly string PartiallyApproved = "000002";
		public readonly string ApprovedSurchargeNotApplied = "000003";
		public readonly string PartialBatchClosed = "000029";
		public readonly string Decline = "000100";
		public readonly string CardReadOk = "000200";
		public readonly string OutOfBalance = "000300";
		public readonly string SafFailedPleaseSettle = "000301";
		public readonly Code100001 Code100001 = new Code100001();
		public readonly Code100002 Code100002 = new Code100002();
		public readonly Code100003 Code100003 = new Code100003();
		/// <summary>
		/// Where a group object stands in place of a code string, no ResponseCode field holds that
		/// code's digits. A caller must compare the code with its literal, for example "100004",
		/// and then use the group's fields to tell which message came back.
		/// </summary>
		public readonly Code100004 Code100004 = new Code100004();
		public readonly string UnsupportEdc = "100005";
		public readonly string BatchFailed = "100006";
		public readonly string InvalidResponseMessage = "100007";
		public readonly string SendError = "100008";
		public readonly string ReceiveError = "100009";
		public readonly Code100010 Code100010 = new Code100010();
		/// <summary>
		/// DupTransaction ("100011") and HostDeclineDuplicateTransaction ("103000") are separate
		/// codes, so a check for duplicates must consider both.
		/// </summary>
		public readonly string DupTransaction = "100011";
		public readonly string GetVarError = "100012";
		public readonly string VarNameMissing = "100013";
		public readonly Code100014 Code100014 = new Code100014();
		public readonly string CvvError = "100015";
		public readonly string AvsError = "100016";
		public readonly string HaloExceed = "100017";
		public readonly string SwipeOnly = "100018";
		public readonly string TrackInvalid = "100019";
		public readonly Code100020 Code100020 = new Code100020();
		public readonly Code100021 Code100021 = new Code100021();
		/// <summary>
		/// PinpadError here is the code "100022", while EmvCode100003.PinPadError is a message
		/// text. The similar names refer to different kinds of value.
		/// </summary>
		public readonly string PinpadError = "100022";
		public readonly Code100023 Code100023 = new Code100023();
		public readonly string NoHostApp = "100024";
		public readonly string PleaseSettle = "100025";
		public readonly string UnsupportCommand = "100027";
		public readonly string TaxExceedAmount = "100028";
		public readonly string PrinterNotSupported = "100030";
		public readonly string PrinterDisabled = "100031";
		public readonly string OutOfPaper = "100032";
		public readonly Code100033 Code100033 = new Code100033();
		public readonly string InsufficientFundUserDecline = "100040";
		public readonly string DataStorageKeyMissing = "100050";
		public readonly string HostP2peKeyMissing = "100100";
		public readonly Code100101 Code100101 = new Code100101();
		public readonly string OnlineSurchargeFeeUserDecline = "100500";
		public readonly string PedBusy = "100503";
		public readonly string PedInjectionError = "100504";
		public readonly string MacKeyTypeMismatch = "100505";
		public readonly string EncryptionKeyTypeMismatch = "100506";
		public readonly string PedParameterError = "100507";
		public readonly string PedGeneralError = "100508";
		public readonly string PedUnknownError = "100509";
		public readonly string WicCardDetected = "100510";
		public readonly string ServiceBusy = "100511";
		public readonly string NotAccepted = "100512";
		public readonly string EulaDisagreed = "100513";
		public readonly string CreateBarcodeError = "100514";
		public readonly string ScannerScanError = "100515";
		public readonly string CardReaderIsBusy = "100516";
		public readonly string CardReaderUpdateFailed = "100517";
		public readonly string SourceKeyLevelLowerThanDestination = "100518";
		public readonly string DownloadingParameters = "100519";
		public readonly string ProcessingReversal = "100520";
		public readonly string ProcessingAdvice = "100521";
		public readonly string NoContactlessOnOffline = "100522";
		/// <summary>
		/// TerminalError ("199999") sits between 100522 and 101000 in declaration order. Field
		/// order has no effect on lookup, because each value is read by name.
		/// </summary>
		public readonly string TerminalError = "199999";
		public readonly string VasOkPaymentError = "101000";
		public readonly string VasErrorPaymentOk = "101001";
		public readonly string VasError = "101002";
		public readonly string VasErrorPaymentError = "101003";
		public readonly string VasErrorPaymentNotPerformed = "101004";
		public readonly string VasOkPaymentNotPerformed = "101005";
		public readonly string VasKeyFileMappingError = "101006";
		public readonly string InterfaceChipDoesNotExistOrAbnormal = "101100";
		public readonly string ParameterError = "101101";
		public readonly string RfModuleClose = "101102";
		public readonly string NotDetectCard = "101103";
		public readonly string CommunicationConflict = "101104";
		public readonly string CardDataProtocolError = "101105";
		public readonly string CardNotActivated = "101106";
		public readonly string MultiCardConflict = "101107";
		public readonly string NoResponseTimeout = "101108";
		public readonly string ProtocolError = "101109";
		public readonly string CommunicationTransmissionError = "101110";
		public readonly string M1CardAuthenticationFailure = "101111";
		public readonly string SectorIsNotCertified = "101112";
		public readonly string ValueBlockFormatError = "101113";
		public readonly string CardIsStillInSensingArea = "101114";
		public readonly string CardStatusError = "101115";
		/// <summary>
		/// This UnknownError holds the code "101116" and is distinct from the message text in
		/// Code100023.UnknownError.
		/// </summary>
		public readonly string UnknownError = "101116";
		public readonly string ParameterInvalid = "101117";
		public readonly string RpcIoError = "101118";
		public readonly string NotSupportForThisDevice = "101119";
		public readonly string NotPermissionForPicc = "101120";
		public readonly string RpcBusy = "101121";
		public readonly string CardReaderInitializationFailed = "101122";
		/// <summary>
		/// The CustomUi codes form two blocks: index errors from "101200" to "101210" and confirm
		/// errors from "101230" to "101240". No field holds a value between the two blocks.
		/// </summary>
		public readonly string CustomUiTipIndexError = "101200";
		public readonly string CustomUiCashbackIndexError = "101201";
		public readonly string CustomUiEbtTypeIndexError = "101202";
		public readonly string CustomUiPassReasonIndexError = "101203";
		public readonly string CustomUiAidIndexError = "101204";
		public readonly string CustomUiTaxReasonIndexError = "101205";
		public readonly string CustomUiCardTypeIndexError = "101206";
		public readonly string CustomUiTransactionTypeIndexError = "101207";
		public readonly string CustomUiEdcTypeIndexError = "101208";
		public readonly string CustomUiSearchCriteriaIndexError = "101209";
		public readonly string CustomUiSurchargeFeeIndexError = "101210";
		public readonly string CustomUiCardPresentConfirmError = "101230";
		public readonly string CustomUiDuplicateTransactionConfirmError = "101231";
		public readonly string CustomUiDeactivateWarnConfirmError = "101232";
		public readonly string CustomUiSurchargeFeeConfirmError = "101233";
		public readonly string CustomUiDelSafConfirmError = "101234";
		public readonly string CustomUiPrintCustomerCopyConfirmError = "101235";
		public readonly string CustomUiPrintFailedTransactionConfirmError = "101236";
		public readonly string CustomUiPrintFpsConfirmError = "101237";
		public readonly string CustomUiPrintStatusConfirmError = "101238";
		public readonly string CustomUiAmountConfirmError = "101239";
		public readonly string CustomUiPartialApprovalConfirmError = "101240";
		/// <summary>
		/// TapReadFailed and ChipReadFailed are codes, while EmvCode100003.ChipReadError is a
		/// message text, so they are compared against different response fields.
		/// </summary>
		public readonly string TapReadFailed = "101400";
		public readonly string ChipReadFailed = "101401";
		public readonly string PurchaseRestricted = "101500";
		public readonly string FuelOnly = "101501";
		public readonly string FuelAndMaintenanceOnly = "101502";
		public readonly string UnsupportedFleetDataRequired = "101503";
		public readonly string HostIntermediateCaCertificateVerificationFailed = "102000";
		public readonly string HostLeafCertificateVerificationFailed = "102001";
		public readonly string HostDeclineDuplicateTransaction = "103000";
		public readonly Code104000 Code104000 = new Code104000();
	}

	/// <summary>
	/// ResponseCodeEmv is kept apart because its Code100003 field has type EmvCode100003, while
	/// ResponseCode already declares a Code100003 field of another type. One class cannot hold both
	/// fields under the same name.
	/// </summary>
	[DataContract]
	public class ResponseCodeEmv
	{
		public readonly EmvCode100003 Code100003 = new EmvCode100003();
	}
}
