/*
 * Holds a fixed catalogue of message texts, one per public readonly string field, with no methods,
 * properties or constructor logic of its own. The field initializers set every value when an
 * instance is created, so a reader needs an instance of the class, and no field can be reassigned
 * afterwards. Most texts are upper case and form families that pair a subject with a status word
 * such as INVALID, MISSING, NOT ALLOWED or NOT SUPPORTED. Several texts differ from their field
 * names, differ from each other only slightly, or contain another text, so lookups must use each
 * literal exactly.
 */
using System.Runtime.Serialization;

namespace POSLinkAdmin
{
	/// <summary>
	/// DataContract uses opt-in member selection: only members marked DataMember are serialized,
	/// and no field here carries that attribute, so a DataContractSerializer writes an instance
	/// with none of these strings. That attribute is the reason System.Runtime.Serialization is
	/// imported. The fields are instance fields, not const or static, so each new object gets its
	/// own set of fields. Identical C# string literals are interned, so the references in every
	/// instance point to the same string objects.
	/// </summary>
	[DataContract]
	public class Code100003
	{
		/// <summary>
		/// String == in C# is ordinal and case-sensitive, so a text that differs from one of these
		/// values in letter case, spacing or punctuation does not equal it. Nothing in this class
		/// trims or normalizes input.
		/// </summary>
		public readonly string FormatError = "FORMAT ERROR";
		public readonly string NoProtocolVersion = "NO PROTOCOL VERSION";
		/// <summary>
		/// The FULL and SEMI integration texts differ only in their first word and share the suffix
		/// INTEGRATION ONLY, so a suffix or containment test cannot tell them apart.
		/// </summary>
		public readonly string FullIntegrationOnly = "FULL INTEGRATION ONLY";
		public readonly string SemiIntegrationOnly = "SEMI INTEGRATION ONLY";
		/// <summary>
		/// AmountInvalid, AmountNotAllowed and AmountTooLarge are three separate texts for one
		/// subject. AMOUNT INVALID is also contained in longer texts such as SUB HEALTHCARE AMOUNT
		/// INVALID, ROOM AMOUNT INVALID and DEPARTURE AMOUNT INVALID, so a containment match on it
		/// would also hit those.
		/// </summary>
		public readonly string AmountInvalid = "AMOUNT INVALID";
		public readonly string TipInvalid = "TIP INVALID";
		public readonly string CashBackInvalid = "CASH BACK INVALID";
		public readonly string MerchantFeeInvalid = "MERCHANT FEE INVALID";
		public readonly string TaxAmountInvalid = "TAX AMOUNT INVALID";
		public readonly string ExpDateInvalid = "EXP DATE INVALID";
		public readonly string EbtTypeInvalid = "EBT TYPE INVALID";
		public readonly string VoucherInvalid = "VOUCHER INVALID";
		public readonly string ReferenceInvalid = "REFERENCE INVALID";
		public readonly string InvoiceInvalid = "INVOICE INVALID";
		public readonly string AuthCodeInvalid = "AUTH CODE INVALID";
		/// <summary>
		/// The text abbreviates the subject as TRANS#, unlike the field name, and
		/// TransactionNotAllowed and TransactionMissing use the same TRANS# form. A search by
		/// message text has to use the literal, not anything derived from the field name.
		/// </summary>
		public readonly string TransactionInvalid = "TRANS# INVALID";
		public readonly string TimestampInvalid = "TIMESTAMP INVALID";
		/// <summary>
		/// CLERK INVALID is a different string from ClerkIdInvalid's CLERKID INVALID, which has no
		/// space and an ID suffix, so the two fields are not aliases.
		/// </summary>
		public readonly string ClerkInvalid = "CLERK INVALID";
		public readonly string ShiftIdInvalid = "SHIFT ID INVALID";
		public readonly string PoNumberInvalid = "PO NUMBER INVALID";
		public readonly string CustomerCodeInvalid = "CUSTOMER CODE INVALID";
		public readonly string TaxReasonInvalid = "TAX REASON INVALID";
		public readonly string TaxExemptIdInvalid = "TAX EXEMPT ID INVALID";
		public readonly string MeModeInvalid = "ME MODE INVALID";
		public readonly string MeTypeInvalid = "ME TYPE INVALID";
		public readonly string SecureTypeInvalid = "SECURE TYPE INVALID";
		public readonly string OrderNumberInvalid = "ORDER NUMBER INVALID";
		public readonly string InstallmentsInvalid = "INSTALLMENTS INVALID";
		public readonly string TableNumberInvalid = "TABLE NUMBER INVALID";
		/// <summary>
		/// GUEST NUMBER INVALID is distinct from GuestNumInvalid (GUESTNUM INVALID) and from
		/// GuestNameInvalid further down. The three differ in spelling and spacing, so each must be
		/// matched as written.
		/// </summary>
		public readonly string GuestNumberInvalid = "GUEST NUMBER INVALID";
		public readonly string SignInvalid = "SIGN INVALID";
		public readonly string TicketNumberInvalid = "TICKET NUMBER INVALID";
		public readonly string MeTypeNotAllowed = "ME TYPE NOT ALLOWED";
		public readonly string SecureTypeNotAllowed = "SECURE TYPE NOT ALLOWED";
		public readonly string CashBackNotAllowed = "CASH BACK NOT ALLOWED";
		public readonly string MerchantFeeNotAllowed = "MERCHANT FEE NOT ALLOWED";
		public readonly string CommercialNotAllowed = "COMMERCIAL NOT ALLOWED";
		public readonly string EbtTypeNotAllowed = "EBT TYPE NOT ALLOWED";
		public readonly string TaxNotAllowed = "TAX NOT ALLOWED";
		public readonly string TipNotAllowed = "TIP NOT ALLOWED";
		public readonly string AuthCodeNotAllowed = "AUTH CODE NOT ALLOWED";
		public readonly string TransactionNotAllowed = "TRANS# NOT ALLOWED";
		public readonly string AmountNotAllowed = "AMOUNT NOT ALLOWED";
		public readonly string TableNumberNotAllowed = "TABLE NUMBER NOT ALLOWED";
		public readonly string GuestNumberNotAllowed = "GUEST NUMBER NOT ALLOWED";
		public readonly string OnlyRetailSupport = "ONLY RETAIL SUPPORT";
		/// <summary>
		/// The text ends in FOR CB and is shorter than the field name, so code that builds or
		/// searches messages from field names would not produce this value.
		/// </summary>
		public readonly string MerchantFeeOnlyForCashback = "MERCHANT FEE ONLY FOR CB";
		public readonly string RegionArgumentsError = "REGION ARGS ERROR";
		/// <summary>
		/// EdcMissing, NoEdcType, EdcTypeInvalid and UnsupportEdc carry other texts on the same
		/// subject with different wording. None of the five is a prefix of another, so each needs
		/// its own comparison.
		/// </summary>
		public readonly string EdcOrCardTypeMustExist = "EDC OR CARD TYPE MUST EXIST";
		/// <summary>
		/// REF NO MISSING stands apart from the REF NUMBER texts of ReferenceNumberInvalid and
		/// NoReferenceNumber and from ReferenceInvalid. The abbreviations differ between them, so
		/// no single spelling matches all four.
		/// </summary>
		public readonly string ReferenceNoMissing = "REF NO MISSING";
		public readonly string CardTypeOnlyForCredit = "CARDTYPE ONLY FOR CREDIT";
		/// <summary>
		/// UNSUPPORT CARD TYPE and InvalidCardType's INVALID CARD TYPE put the status word first,
		/// unlike most entries, which end with it, so a test on the trailing word misses both.
		/// </summary>
		public readonly string UnsupportCardType = "UNSUPPORT CARD TYPE";
		public readonly string IndexInvalid = "INDEX INVALID";
		/// <summary>
		/// This text is distinct from NoTransactionInDatabase, which spells out TRANSACTION where
		/// this one uses TRANS.
		/// </summary>
		public readonly string NoTransactionAvailable = "NO TRANS AVAILABLE";
		public readonly string EbtInformationInvalid = "EBT INFO INVALID";
		public readonly string PleaseSetVar = "PLEASE SET VAR";
		public readonly string HostDenied = "HOST DENIED";
		public readonly string CvvPromptInvalid = "CVV PROMPT INVALID";
		public readonly string ZipCodeInvalid = "ZIP CODE INVALID";
		public readonly string AddressInvalid = "ADDRESS INVALID";
		public readonly string CvvNotAllowed = "CVV NOT ALLOWED";
		public readonly string ZipCodeNotAllowed = "ZIP CODE NOT ALLOWED";
		public readonly string AddressNotAllowed = "ADDRESS NOT ALLOWED";
		public readonly string EdcMissing = "EDC MISSING";
		public readonly string SignNotAllowed = "SIGN NOT ALLOWED";
		public readonly string AmountTooLarge = "AMOUNT TOO LARGE";
		public readonly string PoNumberNotSupport = "PO NUMBER NOT SUPPORT";
		public readonly string TaxExemptIdNotAllowed = "TAX EXEMPT ID NOT ALLOWED";
		public readonly string CustomerCodeNotAllowed = "CUSTOMER CODE NOT ALLOWED";
		public readonly string TaxReasonNotAllowed = "TAX REASON NOT ALLOWED";
		/// <summary>
		/// The same subject is written three ways: TRANS TYPE NULL here, TRANS TYPE NOT SUPPORTED
		/// in TransactionTypeNotSupported, and ORIGINAL TRANS. TYPE MISSING, with a period, in
		/// OriginalTransactionTypeMissing.
		/// </summary>
		public readonly string TransactionTypeNull = "TRANS TYPE NULL";
		public readonly string SignatureFileNotExist = "SIGNATURE FILE NOT EXIST";
		/// <summary>
		/// REQUESTLEN and OFFSIZE are written as single words. OffsetInvalid uses OFFSET instead,
		/// so OffSizeInvalid and OffsetInvalid are two different texts, and OffsizeOverlength is a
		/// third OFFSIZE text.
		/// </summary>
		public readonly string RequestLengthInvalid = "REQUESTLEN INVALID";
		public readonly string OffSizeInvalid = "OFFSIZE INVALID";
		public readonly string SignFlagInvalid = "SIGNFLAG INVALID";
		public readonly string UnsupportSignature = "UNSUPPORT SIGNATURE";
		public readonly string ClerkIdInvalid = "CLERKID INVALID";
		public readonly string OverrideNotAllowed = "OVERRIDE NOT ALLOWED";
		public readonly string DupCheckInvalid = "DUP CHECK INVALID";
		public readonly string RoutingNumberInvalid = "ROUTING NUMBER INVALID";
		public readonly string PhoneNumberInvalid = "PHONE NUMBER INVALID";
		public readonly string PleaseSpecifyEbtType = "PLEASE SPECIFY EBT TYPE";
		public readonly string AlreadyAdded = "ALREADY ADDED";
		public readonly string PleaseDoFailedReport = "PLEASE DO FAILED REPORT";
		public readonly string OffsetInvalid = "OFFSET INVALID";
		/// <summary>
		/// FLAG INVALID is the ending of many other texts, for example UploadFlagInvalid,
		/// SignFlagInvalid and every ENTRY FLAG INVALID text, so only an exact comparison isolates
		/// this field.
		/// </summary>
		public readonly string FlagInvalid = "FLAG INVALID";
		public readonly string UploadFlagInvalid = "UPLOAD FLAG INVALID";
		public readonly string ReferenceNumberInvalid = "REF NUMBER INVALID";
		public readonly string NoReferenceNumber = "NO REF NUMBER";
		public readonly string TimeoutInvalid = "TIMEOUT INVALID";
		public readonly string ImageNameInvalid = "IMAGE NAME INVALID";
		public readonly string NoImageName = "NO IMAGE NAME";
		/// <summary>
		/// DELETE FAILED differs from FailedDeleted further down in both word order and letter case
		/// (Failed Deleted). The two are separate fields, and neither equals the other under a
		/// case-sensitive comparison.
		/// </summary>
		public readonly string DeleteFailed = "DELETE FAILED";
		/// <summary>
		/// The NO-first texts here and nearby (NoTimeout, NoOffset, NoFlag, NoUploadFlag,
		/// NoEdcType, NoImageName) put NO at the start, while the MISSING texts elsewhere put the
		/// status last. Because both styles appear, a check for MISSING alone does not cover these.
		/// </summary>
		public readonly string NoTimeout = "NO TIMEOUT";
		public readonly string NoEdcType = "NO EDC TYPE";
		public readonly string EdcTypeInvalid = "EDC TYPE INVALID";
		public readonly string NoUploadFlag = "NO UPLOAD FLAG";
		/// <summary>
		/// DATA INVALID is contained in several longer texts, such as PRINT DATA INVALID, LEVEL3
		/// DATA INVALID, INPUT DATA INVALID, BARCODE DATA INVALID, CUSTOMERDATA INVALID and
		/// PASSTHRUDATA INVALID.
		/// </summary>
		public readonly string DataInvalid = "DATA INVALID";
		public readonly string NoOffset = "NO OFFSET";
		/// <summary>
		/// INSTALL FAILED and InstallError's INSTALL ERROR share the INSTALL prefix, so a prefix
		/// test on INSTALL alone cannot separate them.
		/// </summary>
		public readonly string InstallFailed = "INSTALL FAILED";
		public readonly string ImageNotFound = "IMAGE NOT FOUND";
		public readonly string NoFlag = "NO FLAG";
		public readonly string TipRequestFlagInvalid = "TIP REQUEST FLAG INVALID";
		/// <summary>
		/// CARD TYPE DISABLE is a strict prefix of CardTypeDisabled's CARD TYPE DISABLED. An
		/// equality check tells them apart, but a StartsWith or Contains test with this shorter
		/// text also matches the longer one.
		/// </summary>
		public readonly string CardTypeDisable = "CARD TYPE DISABLE";
		public readonly string ExpDateMissing = "EXP DATE MISSING";
		public readonly string MeModeNotSupport = "ME MODE NOT SUPPORT";
		public readonly string AccountMismatch = "ACCOUNT MISMATCH";
		public readonly string UnsupportInDemo = "UNSUPPORT IN DEMO";
		public readonly string ExpDateNotAllowed = "EXP DATE NOT ALLOWED";
		public readonly string EncryptionTypeInvalid = "ENCRYPTION TYPE INVALID";
		/// <summary>
		/// The PIN length texts join words without spaces (PINMINLEN, PINMAXLEN).
		/// PinMinLengthExceedPinMaxLength, MinLengthInvalid and MaxLengthInvalid spell PIN MIN LEN
		/// and MIN LEN with spaces and are separate values.
		/// </summary>
		public readonly string PinMinLengthInvalid = "PINMINLEN INVALID";
		public readonly string PinMaxLengthInvalid = "PINMAXLEN INVALID";
		/// <summary>
		/// NULLPIN INVALID and NullPinFlagInvalid's NULL PIN FLAG INVALID differ by a space and the
		/// FLAG word. In the same way, PinAlgorithmInvalid here and InvalidPinAlgorithm later hold
		/// texts with different word order for the same subject.
		/// </summary>
		public readonly string NullPinInvalid = "NULLPIN INVALID";
		public readonly string PinAlgorithmInvalid = "PINALGORITHM INVALID";
		public readonly string EncryptionFlagInvalid = "ENCRYPTION FLAG INVALID";
		public readonly string KeySlotMissing = "KEY SLOT MISSING";
		/// <summary>
		/// MINLEN EXCEED MAXLEN, MinExceedMax's MIN EXCEED MAX and PIN MIN LEN EXCEED PIN MAX LEN
		/// are three separate texts, and none contains another.
		/// </summary>
		public readonly string MinLengthExceedMaxlen = "MINLEN EXCEED MAXLEN";
		public readonly string NoEntryAllowed = "NO ENTRY ALLOWED";
		public readonly string ExtCardReaderNotFound = "EXT CARD READER NOT FOUND";
		public readonly string ScannerNotFound = "SCANNER NOT FOUND";
		public readonly string EncryptionError = "ENCRYPTION ERROR";
		public readonly string TitleStringNotDefined = "TITLE STRING NOT DEFINED";
		public readonly string PlzVoidAddTip = "PLZ VOID ADDTIP";
		public readonly string EmvKernelInvalid = "EMV KERNEL INVALID";
		public readonly string SafModeValueInvalid = "SAF MODE VALUE INVALID";
		/// <summary>
		/// The value holds two spellings joined by a semicolon and a space, upper case first and
		/// mixed case second. An equality check matches only the whole combined string, so a reply
		/// carrying just one half does not equal this field. Several fields below follow the same
		/// pattern.
		/// </summary>
		public readonly string NotSupportedInOfflineMode = "NOT SUPPORTED IN OFFLINE MODE; Not Supported in OFFLINE MODE";
		/// <summary>
		/// FILTER PARAMETER COLLISION is the opening of FilterParameterCollisionGlobalUid's longer
		/// value, which continues after a colon, so a prefix or containment test with this field
		/// matches both.
		/// </summary>
		public readonly string FilterParameterCollision = "FILTER PARAMETER COLLISION";
		public readonly string FsaAmountExceedLimit = "FSA AMOUNT EXCEED LIMIT";
		public readonly string NotAcceptFsaCard = "NOT ACCEPT FSA CARD";
		/// <summary>
		/// REMOVE CARD FIRST is contained in NeedRemoveCardFirst's NEED REMOVE CARD FIRST, so only
		/// an equality comparison keeps the two apart.
		/// </summary>
		public readonly string RemoveCardFirst = "REMOVE CARD FIRST";
		public readonly string PassThrudataInvalid = "PASSTHRUDATA INVALID";
		public readonly string AdjustNotAllowed = "ADJUST NOT ALLOWED";
		public readonly string ResponseLengthExceeded = "RESPONSE LENGTH EXCEEDED";
		public readonly string MissingLodgingData = "MISSING LODGING DATA";
		/// <summary>
		/// The three HOST ... NOT SET texts share the HOST prefix, as HostDenied does, and also the
		/// NOT SET suffix. The username and userpassword texts differ only in the middle word, so
		/// they must be compared in full.
		/// </summary>
		public readonly string HostMidNotSet = "HOST MID NOT SET";
		public readonly string HostUsernameNotSet = "HOST USERNAME NOT SET";
		public readonly string HostUserPasswordNotSet = "HOST USERPASSWORD NOT SET";
		public readonly string TransactionDisabled = "TRANS DISABLED";
		public readonly string AccountInvalid = "ACCOUNT INVALID";
		/// <summary>
		/// ACCT# NOT ALLOWED uses a different abbreviation from AccountInvalid's ACCOUNT INVALID
		/// and AccountMismatch's ACCOUNT MISMATCH, so a search for ACCOUNT does not find this text.
		/// </summary>
		public readonly string AccountNotAllowed = "ACCT# NOT ALLOWED";
		public readonly string AdditionalInvalid = "ADDITIONAL INVALID";
		public readonly string AdditionalResponseDataRequestValueInvalid = "ADDLRSPDATAREQUEST VALUE INVALID";
		/// <summary>
		/// This is another two-spelling value, with the REF.# form and the REFERENCE form joined by
		/// a semicolon. PostAuthByReferenceNotSupported, IncrementalByReferenceNotSupported and
		/// TransactionAdjustmentByReferenceNotSupported carry only the REF.# form, while
		/// VoidByReferenceNotSupported carries both.
		/// </summary>
		public readonly string AdjustByReferenceNotSupported = "ADJUST BY REF.# NOT SUPPORTED; ADJUST BY REFERENCE NOT SUPPORTED";
		public readonly string AlternateTaxAmountInvalid = "ALTERNATE TAX AMT INVALID";
		public readonly string AlternateTaxIdInvalid = "ALTERNATE TAX ID INVALID";
		public readonly string CardExpired = "CARD EXPIRED";
		public readonly string CardReaderNotFound = "CARD READER NOT FOUND";
		public readonly string CardPresentModeValueInvalid = "CARDPRESENTMODE VALUE INVALID";
		public readonly string CardTypeForCreditTokenOnly = "CARDTYPE FOR CREDIT TOKEN ONLY";
		public readonly string CardTypeBitmapNotSupported = "CARDTYPEBITMAP NOT SUPPORTED";
		public readonly string CardTypeBitmapValueInvalid = "CARDTYPEBITMAP VALUE INVALID";
		public readonly string CityInvalid = "CITY INVALID";
		public readonly string CommandNotSupport = "COMMAND NOT SUPPORT";
		public readonly string ContinuesScreenInvalid = "CONTINUESSCREEN INVALID";
		public readonly string CountryCodeInvalid = "COUNTRY CODE INVALID";
		/// <summary>
		/// CREDIT ONLY, TRY ANOTHER TENDER is a strict prefix of
		/// CreditOnlyTryAnotherTenderOrTransactionType's text, so a prefix test cannot separate the
		/// two, but an equality test can.
		/// </summary>
		public readonly string CreditOnlyTryAnotherTender = "CREDIT ONLY, TRY ANOTHER TENDER";
		public readonly string CustomerTaxIdInvalid = "CUSTOMER TAX ID INVALID";
		/// <summary>
		/// DEBIT ONLY, TRY ANOTHER TENDER also appears whole in
		/// DebitOnlyTryAnotherTenderOrTransactionType and, after the slash, in
		/// CreditOrDebitOnlyTryAnotherTender, so a Contains test with this field matches three
		/// texts. DebitOnly's DEBIT ONLY is in turn a prefix of both debit texts.
		/// </summary>
		public readonly string DebitOnlyTryAnotherTender = "DEBIT ONLY, TRY ANOTHER TENDER";
		public readonly string DebitNetworkValueInvalid = "DEBITNETWORK VALUE INVALID";
		public readonly string DefaultValueInvalid = "DEFAULT VALUE INVALID";
		public readonly string DestinationZipCodeInvalid = "DESTINATION ZIP CODE INVALID";
		public readonly string DiscountAmountInvalid = "DISCOUNT AMT INVALID";
		public readonly string DisProgPromptsValueInvalid = "DISPROGPROMPTS VALUE INVALID";
		public readonly string DutyAmountInvalid = "DUTY AMOUNT INVALID";
		public readonly string EcrTransactionIdInvalid = "ECRTRANSID INVALID";
		public readonly string EmailInvalid = "EMAIL INVALID";
		public readonly string EncryptionNotSupported = "ENCRYPTION NOT SUPPORTED";
		public readonly string EntryModeBitmapValueInvalid = "ENTRYMODEBITMAP VALUE INVALID";
		/// <summary>
		/// This text is in mixed case with the word order Failed Deleted, while DeleteFailed holds
		/// DELETE FAILED. The two values never match each other under ordinal comparison.
		/// </summary>
		public readonly string FailedDeleted = "Failed Deleted";
		/// <summary>
		/// FALLBACK on its own is the first word of the swipe, insert and manual-entry fallback
		/// texts and of both fallback entry-flag texts, so a prefix test with this field matches
		/// all of them.
		/// </summary>
		public readonly string Fallback = "FALLBACK";
		public readonly string FallbackToSwipeNotAllowed = "FALLBACK TO SWIPE NOT ALLOWED";
		public readonly string FileNameInvalid = "FILE NAME INVALID";
		public readonly string FileNotFound = "FILE NOT FOUND";
		/// <summary>
		/// The value, colon and mixed-case part included, is one string. It therefore equals
		/// neither FilterParameterCollision nor any shorter piece of itself, and it has no spaces
		/// around its comma.
		/// </summary>
		public readonly string FilterParameterCollisionGlobalUid = "FILTER PARAMETER COLLISION:GLOBALUID,OrigECRRefNum";
		public readonly string FirstNameInvalid = "FIRST NAME INVALID";
		public readonly string FleetCardBinMissing = "FLEET CARD BIN MISSING";
		public readonly string FleetPassThruDataNotAllowed = "FLEET PASSTHRUDATA NOT ALLOWED";
		public readonly string ForceCcValueInvalid = "FORCECC VALUE INVALID";
		public readonly string ForceFsaValueInvalid = "FORCEFSA VALUE INVALID";
		public readonly string FreightAmountInvalid = "FREIGHT AMOUNT INVALID";
		public readonly string FsaNotSupport = "FSA NOT SUPPORT";
		/// <summary>
		/// FSA PASSTHRUDATA INVALID contains PassThrudataInvalid's PASSTHRUDATA INVALID, so a
		/// Contains test with the shorter text matches this field as well. FsaPassThruDataMissing
		/// does not.
		/// </summary>
		public readonly string FsaPassThruDataInvalid = "FSA PASSTHRUDATA INVALID";
		public readonly string FsaPassThruDataMissing = "FSA PASSTHRUDATA MISSING";
		public readonly string FuelAmountNotAllowed = "FUEL AMOUNT NOT ALLOWED";
		public readonly string FuelOnly = "FUEL ONLY";
		public readonly string GatewayIdInvalid = "GATEWAYID INVALID";
		public readonly string GetSignInvalid = "GETSIGN INVALID";
		public readonly string GlobalUidInvalid = "GLOBALUID INVALID";
		public readonly string GoogleSmartTapNotSupported = "GOOGLE SMART TAP NOT SUPPORTED";
		public readonly string IndateDateFormatInvalid = "INDATE DATEFORMAT INVALID";
		public readonly string InputTypeInvalid = "INPUT TYPE INVALID";
		public readonly string InstallError = "INSTALL ERROR";
		public readonly string InstallmentsNotAllowed = "INSTALLMENTS NOT ALLOWED";
		public readonly string InvalidCardType = "INVALID CARD TYPE";
		public readonly string InvalidPinAlgorithm = "INVALID PIN ALGORITHM";
		public readonly string InvalidValue = "INVALID VALUE";
		public readonly string InvalidVarValue = "INVALID VAR VALUE";
		public readonly string KeySlotNotAllowed = "KEY SLOT NOT ALLOWED";
		public readonly string LastNameInvalid = "LAST NAME INVALID";
		public readonly string LastTransactionInvalid = "LAST TRANSACTION INVALID";
		/// <summary>
		/// The three LEVEL3 texts share the LEVEL3 prefix. CardTypeNotSupportLevel3 puts LEVEL3 at
		/// the end of a mixed-case sentence, so a prefix test on LEVEL3 misses that one.
		/// </summary>
		public readonly string Level3DataInvalid = "LEVEL3 DATA INVALID";
		public readonly string Level3FormatInvalid = "LEVEL3 FORMAT INVALID";
		public readonly string Level3MandatoryFieldMissing = "LEVEL3 MANDATORY FIELD MISSING";
		/// <summary>
		/// LOCAL TAX INVALID, NationalTaxInvalid's NATIONAL TAX INVALID and RoomTaxInvalid's ROOM
		/// TAX INVALID all end with TaxInvalid's TAX INVALID, so a suffix or Contains test with
		/// TaxInvalid matches all four.
		/// </summary>
		public readonly string LocalTaxInvalid = "LOCAL TAX INVALID";
		public readonly string LodgingFormatInvalid = "LODGING FORMAT INVALID";
		public readonly string ManualEntryDisabled = "MANUAL ENTRY DISABLED";
		public readonly string MaxLengthInvalid = "MAX LEN INVALID";
		public readonly string PosEchoDataSizeExceeded = "POS ECHO DATA SIZE EXCEEDED";
		public readonly string MerchantDecisionInvalid = "MERCHANT DECISION INVALID";
		public readonly string MerchantTaxIdInvalid = "MERCHANT TAX ID INVALID";
		public readonly string MinExceedMax = "MIN EXCEED MAX";
		public readonly string MinLengthInvalid = "MIN LEN INVALID";
		public readonly string NationalTaxInvalid = "NATIONAL TAX INVALID";
		public readonly string NoCardTypeAvailable = "NO CARD TYPE AVAILABLE";
		public readonly string NoData = "NO DATA";
		public readonly string NotSupportScanner = "NOT SUPPORT SCANNER";
		public readonly string NullPinFlagInvalid = "NULL PIN FLAG INVALID";
		public readonly string OffsizeOverlength = "OFFSIZE OVERLENGTH";
		public readonly string OnlineResultInvalid = "ONLINE RESULT INVALID";
		public readonly string OrderDateInvalid = "ORDER DATE INVALID";
		/// <summary>
		/// The ORIG texts here join ORIG to the next word without a space, while
		/// OriginalTransactionTypeMissing, OriginalAmountMissing and the ORIGINAL TRANSACTION
		/// IDENTIFIER texts spell ORIGINAL out. A search on ORIG catches both forms, but a search
		/// on ORIGINAL catches only the second.
		/// </summary>
		public readonly string OriginalExpiryDateInvalid = "ORIGEXPIRYDATE INVALID";
		public readonly string OriginalExpiryDateNotSupported = "ORIGEXPIRYDATE NOT SUPPORTED";
		public readonly string OriginalTransactionTypeMissing = "ORIGINAL TRANS. TYPE MISSING";
		public readonly string OriginalPanInvalid = "ORIGPAN INVALID";
		public readonly string OriginalPanNotSupported = "ORIGPAN NOT SUPPORTED";
		public readonly string OriginalSettlementDateNotSupported = "ORIGSETTLEMENTDATE NOT SUPPORTED";
		public readonly string OriginalSettlementDateValueInvalid = "ORIGSETTLEMENTDATE VALUE INVALID";
		public readonly string OriginalTransactionDateInvalid = "ORIGTRANSDATE INVALID";
		public readonly string OriginalTransactionDateNotSupported = "ORIGTRANSDATE NOT SUPPORTED";
		public readonly string OriginalTransactionTimeInvalid = "ORIGTRANSTIME INVALID";
		public readonly string OriginalTransactionTimeNotSupported = "ORIGTRANSTIME NOT SUPPORTED";
		public readonly string OriginalTransactionTypeNotSupported = "ORIGTRANSTYPE NOT SUPPORTED";
		public readonly string OutdateDateFormatInvalid = "OUTDATE DATEFORMAT INVALID";
		public readonly string OutdateIsLessThanIndate = "OUTDATE IS LESS THAN INDATE";
		/// <summary>
		/// OVER CARDTYPE MAX AMOUNT ends in AMOUNT and OVER CARDTYPE TOTAL AMT ends in AMT, so a
		/// suffix test on one abbreviation misses the other. OverTotalAmount and OverTotalCount
		/// share the OVER TOTAL prefix.
		/// </summary>
		public readonly string OverCardtypeMaxAmount = "OVER CARDTYPE MAX AMOUNT";
		public readonly string OverCardtypeTotalAmount = "OVER CARDTYPE TOTAL AMT";
		public readonly string OverTotalAmount = "OVER TOTAL AMT";
		public readonly string OverTotalCount = "OVER TOTAL COUNT";
		public readonly string PanMismatch = "PAN MISMATCH";
		public readonly string PostAuthByReferenceNotSupported = "POSTAUTH BY REF.# NOT SUPPORTED";
		public readonly string ReportStatusFlagInvalid = "REPORT STATUS FLAG INVALID";
		public readonly string ReturnReasonInvalid = "RETURNREASON INVALID";
		public readonly string ReturnReasonNotSupported = "RETURNREASON NOT SUPPORTED";
		/// <summary>
		/// ROOMNO INVALID differs from RoomInvalid's ROOM# INVALID and from the rate, amount and
		/// tax room texts. The ROOM prefix alone matches all of them.
		/// </summary>
		public readonly string RoomNoInvalid = "ROOMNO INVALID";
		public readonly string RoomRateInvalid = "ROOMRATE INVALID";
		/// <summary>
		/// SAF NOT VALID ends in NOT VALID, unlike SafModeValueInvalid and SafIndicatorInvalid,
		/// which end in INVALID, so a test for the INVALID suffix skips this one.
		/// </summary>
		public readonly string SafNotValid = "SAF NOT VALID";
		public readonly string ScannerNotOpen = "SCANNER NOT OPEN";
		public readonly string ScannerPropWrong = "SCANNER PROP WRONG";
		public readonly string SetTlvDataFailed = "SET TLV DATA FAILED";
		public readonly string ShipFromZipCodeInvalid = "SHIP FROM ZIP CODE INVALID";
		public readonly string SignUploadInvalid = "SIGN UPLOAD INVALID";
		public readonly string StateCodeInvalid = "STATE CODE INVALID";
		public readonly string StationNoInvalid = "STATIONNO INVALID";
		public readonly string SubHealthcareAmountExceedLimit = "SUB HEALTHCARE AMOUNT EXCEED LIMIT";
		public readonly string SubHealthcareAmountInvalid = "SUB HEALTHCARE AMOUNT INVALID";
		public readonly string SummaryCommodityCodeInvalid = "SUMMARY COMMODITY CODE INVALID";
		public readonly string SurchargeFeeNotAllowed = "SURCHARGE FEE NOT ALLOWED";
		public readonly string TagDataError = "TAG DATA ERROR";
		public readonly string TaxInvalid = "TAX INVALID";
		public readonly string TlvDataError = "TLV DATA ERROR";
		public readonly string TlvTypeError = "TLV TYPE ERROR";
		/// <summary>
		/// This is a two-spelling value: TOKEN COMMAND INVALID with a space, then TOKENCOMMAND
		/// INVALID without, joined by a semicolon. TokenInvalid's TOKEN INVALID is not contained in
		/// it, because COMMAND sits between the two words.
		/// </summary>
		public readonly string TokenCommandInvalid = "TOKEN COMMAND INVALID; TOKENCOMMAND INVALID";
		public readonly string TokenIsMissing = "TOKEN IS MISSING";
		public readonly string TokenNotSupported = "TOKEN NOT SUPPORTED";
		public readonly string TokenRequestFlagInvalid = "TOKEN REQUEST FLAG INVALID";
		public readonly string TokenSnNotSupported = "TOKEN SN NOT SUPPORTED";
		/// <summary>
		/// TOKEN TOO LONG is not a substring of TOKEN SN TOO LONG, because SN sits between TOKEN
		/// and TOO, so the two are matched separately.
		/// </summary>
		public readonly string TokenSnTooLong = "TOKEN SN TOO LONG";
		public readonly string TokenTooLong = "TOKEN TOO LONG";
		public readonly string TokenRequestNotSupported = "TOKENREQUEST NOT SUPPORTED";
		public readonly string TooMuchData = "TOO MUCH DATA";
		public readonly string Track2Missing = "TRACK2 MISSING";
		/// <summary>
		/// TRANSFAIL is written as one word, unlike the spaced texts that start with TRANS. A
		/// prefix test on TRANS matches this text and those alike.
		/// </summary>
		public readonly string TransactionFail = "TRANSFAIL";
		public readonly string TransitNotSupport = "TRANSIT NOT SUPPORT";
		/// <summary>
		/// This text is in mixed case and contains an ampersand, so it is equal only to text with
		/// the same capitals and symbol.
		/// </summary>
		public readonly string UploadSAndFFailed = "Upload S&F Failed";
		public readonly string UploadUnsupport = "UPLOAD UNSUPPORT";
		public readonly string VatInvoiceInvalid = "VAT INVOICE INVALID";
		public readonly string VatTaxAmountInvalid = "VAT TAX AMT INVALID";
		public readonly string VatTaxRateInvalid = "VAT TAX RATE INVALID";
		public readonly string VisaCardOnly = "VISA CARD ONLY";
		public readonly string VisaMastercardOnly = "VISA/MASTERCARD ONLY";
		public readonly string VoidByReferenceNotSupported = "VOID BY REF.# NOT SUPPORTED; VOID BY REFERENCE NOT SUPPORTED";
		public readonly string VoucherNotAllowed = "VOUCHER NOT ALLOWED";
		public readonly string WriteFileError = "WRITE FILE ERROR";
		public readonly string MessageError = "MESSAGE ERROR";
		public readonly string TransactionDateInvalid = "TRANSACTION DATE INVALID";
		public readonly string TransactionTimeInvalid = "TRANSACTION TIME INVALID";
		public readonly string ButtonNull = "BUTTON NULL";
		public readonly string ButtonTypeInvalid = "BUTTON TYPE INVALID";
		/// <summary>
		/// This is another semicolon-joined pair, NOT SUPPORT then NOT SUPPORTED. The same two verb
		/// forms appear in CommandNotSupport and CommandNotSupported, where COMMAND NOT SUPPORT is
		/// a strict prefix of COMMAND NOT SUPPORTED, and UnsupportCommand gives a third wording.
		/// </summary>
		public readonly string CameraNotSupport = "CAMERA NOT SUPPORT; CAMERA NOT SUPPORTED";
		public readonly string CardTypeDisabled = "CARD TYPE DISABLED";
		public readonly string CardTypeMissing = "CARD TYPE MISSING";
		public readonly string CardTypeForTokenOnly = "CARDTYPE FOR TOKEN ONLY";
		public readonly string CommandNotSupported = "COMMAND NOT SUPPORTED";
		public readonly string CurrencyCodeInvalid = "CURRENCY CODE INVALID";
		public readonly string CurrencyExponentInvalid = "CURRENCY EXPONENT INVALID";
		public readonly string DateInvalid = "DATE INVALID";
		public readonly string DateFormatInvalid = "DATEFORMAT INVALID";
		public readonly string DaysFormatInvalid = "DAYS FORMAT INVALID";
		public readonly string DbError = "DB ERROR";
		public readonly string DebitOnly = "DEBIT ONLY";
		/// <summary>
		/// EMVData keeps lower-case letters inside an otherwise upper-case text, while
		/// EmvKernelInvalid writes EMV in capitals. A case-sensitive search for EMV matches both,
		/// and a search for EMVDATA matches neither.
		/// </summary>
		public readonly string EmvDataEncryptionError = "EMVData ENCRYPTION ERROR";
		public readonly string EncryptionForIntPedOnly = "ENCRYPTION FOR INT. PED ONLY";
		public readonly string FleetPromptCodeInvalid = "FLEETPROMPTCODE INVALID";
		public readonly string FormError = "FORM ERROR";
		public readonly string FormNotFound = "FORM NOT FOUND";
		public readonly string FsaAmountTooLarge = "FSA AMOUNT TOO LARGE";
		public readonly string ItemIndexInvalid = "ITEMINDEX INVALID";
		public readonly string ItemIndexQuantityInvalid = "ITEMINDEX QUANTITY INVALID";
		public readonly string KeyNotExist = "KEY NOT EXIST";
		public readonly string LengthError = "LENGTH ERROR";
		public readonly string MerchantCategoryInvalid = "MERCHANT CATEGORY INVALID";
		public readonly string MessageFormatInvalid = "MESSAGE FORMAT INVALID";
		public readonly string MmIdOrMmNameInvalid = "MM_ID OR MM_NAME INVALID";
		public readonly string NeedRemoveCardFirst = "NEED REMOVE CARD FIRST";
		public readonly string NoLabel = "NO LABEL";
		/// <summary>
		/// NO PAPER and OUT OF PAPER are distinct values, as are PRINT ERROR and PrinterError's
		/// PRINTER ERROR. PRINT ERROR is not a substring of PRINTER ERROR, because ER follows PRINT
		/// before the space.
		/// </summary>
		public readonly string NoPaper = "NO PAPER";
		public readonly string NoPrinter = "NO PRINTER";
		public readonly string NoTransactionInDatabase = "NO TRANSACTION IN DATABASE";
		public readonly string OperationNotAllowed = "OPERATION NOT ALLOWED";
		public readonly string OutOfPaper = "OUT OF PAPER";
		public readonly string PaddingCharInvalid = "PADDING CHAR INVALID";
		public readonly string PciViolation = "PCI VIOLATION";
		public readonly string PinBypassInvalid = "PIN BYPASS INVALID";
		public readonly string PinMinLengthExceedPinMaxLength = "PIN MIN LEN EXCEED PIN MAX LEN";
		/// <summary>
		/// This is a mixed-case pair joined by a semicolon, with the second half a shorter form of
		/// the first. The field equals only the whole value, not either half.
		/// </summary>
		public readonly string PleaseSeePhone = "Please See Phone; See Phone";
		public readonly string PrintBarError = "PRINT BAR ERROR";
		public readonly string PrintDataInvalid = "PRINT DATA INVALID";
		public readonly string PrintError = "PRINT ERROR";
		public readonly string PrintEsigError = "PRINT ESIG ERROR";
		public readonly string PrintLogoError = "PRINT LOGO ERROR";
		public readonly string PrinterDisabled = "PRINTER DISABLED";
		public readonly string PrinterError = "PRINTER ERROR";
		public readonly string ReceiptPrintInvalid = "RECEIPTPRINT INVALID";
		public readonly string ShowCommandInvalid = "SHOWCOMMAND INVALID";
		/// <summary>
		/// This semicolon-joined pair differs only in the space inside TAG LIST. TagListInvalid
		/// shares just the TAG prefix with TagDataError.
		/// </summary>
		public readonly string TagListInvalid = "TAG LIST INVALID; TAGLIST INVALID";
		public readonly string TokenInvalid = "TOKEN INVALID";
		public readonly string TrackDataSentinelInvalid = "TRACK DATA SENTINEL INVALID";
		public readonly string UnsupportCommand = "UNSUPPORT COMMAND";
		public readonly string UnsupportEdc = "UNSUPPORT EDC";
		
		/// <summary>
		/// This group ends in INVALID and matches, subject for subject, the MISSING group further
		/// down from OdometerMissing to VehicleIdMissing. The later VEHICLENUMBER, EMPLOYEENUMBER,
		/// LICENSENUMBER and DEPARTMENTNUMBER texts are different strings from the VEHICLENO,
		/// EMPLOYEENO, LICENSENO and DEPARTMENTNO ones here.
		/// </summary>
		public readonly string OdometerInvalid = "ODOMETER INVALID";
		public readonly string VehicleNoInvalid = "VEHICLENO INVALID";
		public readonly string JobNoInvalid = "JOBNO INVALID";
		public readonly string DriverIdInvalid = "DRIVERID INVALID";
		public readonly string EmployeeNoInvalid = "EMPLOYEENO INVALID";
		/// <summary>
		/// LICENSENO INVALID is separate from LicenseNumberInvalid's LICENSE NUMBER INVALID, which
		/// has a space, and from LicensenumberInvalid's LICENSENUMBER INVALID, which has none. The
		/// latter two differ only by that space.
		/// </summary>
		public readonly string LicenseNoInvalid = "LICENSENO INVALID";
		public readonly string JobidInvalid = "JOBID INVALID";
		public readonly string DepartmentNoInvalid = "DEPARTMENTNO INVALID";
		public readonly string CustomerDataInvalid = "CUSTOMERDATA INVALID";
		public readonly string UserIdInvalid = "USERID INVALID";
		public readonly string VehicleIdInvalid = "VEHICLEID INVALID";

		/// <summary>
		/// This text is written as a sentence in mixed case, unlike most entries, so an equality
		/// test against an upper-case reply does not match it.
		/// </summary>
		public readonly string CardTypeNotSupportLevel3 = "This card type does not support LEVEL3";
		public readonly string CannotFindIndexSingleIndex = "CANNOT FIND INDEX + singleIndex";
		/// <summary>
		/// These texts, along with the later insert fallback, contact EMV and manual-entry fallback
		/// flag texts, end in ENTRY FLAG INVALID. SWIPE ENTRY FLAG INVALID is a substring of
		/// FALLBACK SWIPE ENTRY FLAG INVALID, and MANUAL ENTRY FLAG INVALID is a substring of
		/// FALLBACK TO MANUAL ENTRY FLAG INVALID. CONTACT ENTRY FLAG INVALID is not contained in
		/// the contactless or contact EMV texts.
		/// </summary>
		public readonly string SwipeEntryFlagInvalid = "SWIPE ENTRY FLAG INVALID";
		public readonly string ManualEntryFlagInvalid = "MANUAL ENTRY FLAG INVALID";
		public readonly string ContactlessEntryFlagInvalid = "CONTACTLESS ENTRY FLAG INVALID";
		public readonly string ContactEntryFlagInvalid = "CONTACT ENTRY FLAG INVALID";
		public readonly string ScannerEntryFlagInvalid = "SCANNER ENTRY FLAG INVALID";
		public readonly string FallbackSwipeEntryFlagInvalid = "FALLBACK SWIPE ENTRY FLAG INVALID";
		public readonly string FrontCameraEntryFlagInvalid = "FRONT CAMERA ENTRY FLAG INVALID";
		public readonly string RearCameraEntryFlagInvalid = "REAR CAMERA ENTRY FLAG INVALID";
		/// <summary>
		/// ZIP CODE PROMPT INVALID does not contain ZipCodeInvalid's ZIP CODE INVALID, but
		/// DESTINATION ZIP CODE INVALID and SHIP FROM ZIP CODE INVALID do. ExpiryDatePromptInvalid
		/// uses EXPIRY where ExpDateInvalid uses EXP.
		/// </summary>
		public readonly string ZipCodePromptInvalid = "ZIP CODE PROMPT INVALID";
		public readonly string ExpiryDatePromptInvalid = "EXPIRY DATE PROMPT INVALID";
		public readonly string OriginalAmountValueInvalid = "ORIGAMOUNT VALUE INVALID";
		public readonly string IncrementalByReferenceNotSupported = "INCREMENTAL BY REF.# NOT SUPPORTED";
		public readonly string PrintDataTooLarge = "PRINT DATA TOO LARGE";
		public readonly string OriginalAmountMissing = "ORIGINAL AMOUNT MISSING";
		public readonly string OdometerMissing = "ODOMETER MISSING";
		public readonly string VehicleNoMissing = "VEHICLENO MISSING";
		public readonly string JobNoMissing = "JOBNO MISSING";
		public readonly string DriverIdMissing = "DRIVERID MISSING";
		public readonly string EmployeeNoMissing = "EMPLOYEENO MISSING";
		public readonly string LicensenoMissing = "LICENSENO MISSING";
		public readonly string JobidMissing = "JOBID MISSING";
		public readonly string DepartmentNoMissing = "DEPARTMENTNO MISSING";
		public readonly string CustomerDataMissing = "CUSTOMERDATA MISSING";
		public readonly string UserIdMissing = "USERID MISSING";
		public readonly string VehicleIdMissing = "VEHICLEID MISSING";
		public readonly string TransactionAdjustmentByReferenceNotSupported = "TRANSACTIONADJUSTMENT BY REF.# NOT SUPPORTED";
		/// <summary>
		/// PINPAD is one word here, while ExtPinPadNotSupported writes PIN PAD with a space.
		/// </summary>
		public readonly string PinpadTypeInvalid = "PINPAD TYPE INVALID";
		public readonly string ExtPinPadNotSupported = "EXT PIN PAD NOT SUPPORTED";
		public readonly string OriginalBatchNumberNotAllowed = "ORIGBATCHNUM NOT ALLOWED";
		public readonly string OriginalTransIdNotAllowed = "ORIGTRANSID NOT ALLOWED";
		public readonly string FallbackToInsertNotAllowed = "FALLBACK TO INSERT NOT ALLOWED";
		public readonly string FallbackInsertEntryFlagInvalid = "FALLBACK INSERT ENTRY FLAG INVALID";
		public readonly string GiftCardTypeInvalid = "GIFT CARD TYPE INVALID";
		public readonly string LogTypeInvalid = "LOG TYPE INVALID";
		/// <summary>
		/// SOURCE KEY TYPE INVALID and DESTINATION KEY TYPE INVALID both contain KeyTypeInvalid's
		/// KEY TYPE INVALID, so a Contains test with KeyTypeInvalid matches three texts.
		/// </summary>
		public readonly string SourceKeyTypeInvalid = "SOURCE KEY TYPE INVALID";
		public readonly string SourceKeyIndexInvalid = "SOURCE KEY INDEX INVALID";
		public readonly string DestinationKeyTypeInvalid = "DESTINATION KEY TYPE INVALID";
		public readonly string DestinationKeyIndexInvalid = "DESTINATION KEY INDEX INVALID";
		public readonly string DestinationKeyValueInvalid = "DESTINATION KEY VALUE INVALID";
		public readonly string InputDataInvalid = "INPUT DATA INVALID";
		public readonly string EncryptionBitmapInvalid = "ENCRYPTION BITMAP INVALID";
		/// <summary>
		/// MAC KEY SLOT INVALID and ENCRYPTION KEY SLOT INVALID both contain KeySlotInvalid's KEY
		/// SLOT INVALID, while KeySlotMissing and KeySlotNotAllowed end differently.
		/// </summary>
		public readonly string MacKeySlotInvalid = "MAC KEY SLOT INVALID";
		public readonly string MacWorkModeInvalid = "MAC WORK MODE INVALID";
		public readonly string EncryptionKeySlotInvalid = "ENCRYPTION KEY SLOT INVALID";
		public readonly string GuestNameInvalid = "GUESTNAME INVALID";
		public readonly string GuestNumInvalid = "GUESTNUM INVALID";
		/// <summary>
		/// SPECIALPROGRAMINDICATOR INVALID has no spaces, while SpecialProgramInvalid's SPECIAL
		/// PROGRAM INVALID has them, so neither contains the other.
		/// </summary>
		public readonly string SpecialProgramIndicatorInvalid = "SPECIALPROGRAMINDICATOR INVALID";
		public readonly string KeyTypeInvalid = "KEY TYPE INVALID";
		public readonly string KeyTypeMissing = "KEY TYPE MISSING";
		public readonly string KeySlotInvalid = "KEY SLOT INVALID";
		public readonly string FileTypeInvalid = "FILE TYPE INVALID";
		public readonly string ContactlessCvmLimitInvalid = "CONTACTLESS CVM LIMIT INVALID";
		public readonly string TransactionTypeNotSupported = "TRANS TYPE NOT SUPPORTED";
		public readonly string SafIndicatorInvalid = "SAF INDICATOR INVALID";
		public readonly string ContactEmvEntryFlagInvalid = "CONTACT EMV ENTRY FLAG INVALID";
		public readonly string BarcodeTypeMissing = "BARCODE TYPE MISSING";
		public readonly string BarcodeTypeInvalid = "BARCODE TYPE INVALID";
		public readonly string BarcodeDataMissing = "BARCODE DATA MISSING";
		public readonly string BarcodeDataInvalid = "BARCODE DATA INVALID";
		public readonly string BarcodeDataLengthExceedsLimit = "BARCODE DATA LENGTH EXCEEDS LIMIT";
		/// <summary>
		/// ITEMINDEX MISSING joins its words, as ItemIndexInvalid and ItemIndexQuantityInvalid do.
		/// The ITEM TYPE, ITEM AMOUNT and ITEM CODE texts below keep a space after ITEM.
		/// </summary>
		public readonly string ItemIndexMissing = "ITEMINDEX MISSING";
		public readonly string TransactionMissing = "TRANS# MISSING";
		public readonly string ManagerVersionTooLow = "MANAGER VERSION TOO LOW";
		public readonly string AgreementNumberInvalid = "AGREEMENT NUMBER INVALID";
		public readonly string DailyRateInvalid = "DAILY RATE INVALID";
		public readonly string RentalDurationInvalid = "RENTAL DURATION INVALID";
		public readonly string InsuranceAmountInvalid = "INSURANCE AMOUNT INVALID";
		/// <summary>
		/// The text orders its words ALLOCATED MILES, the reverse of the field name, so a search
		/// built from the field name would miss it.
		/// </summary>
		public readonly string MilesAllocatedInvalid = "ALLOCATED MILES INVALID";
		public readonly string MileRateInvalid = "MILE RATE INVALID";
		public readonly string DriverNameInvalid = "DRIVER NAME INVALID";
		public readonly string LicenseNumberInvalid = "LICENSE NUMBER INVALID";
		public readonly string RentalProgramTypeInvalid = "RENTAL PROGRAM TYPE INVALID";
		public readonly string PickupLocationInvalid = "PICKUP LOCATION INVALID";
		public readonly string PickupCityInvalid = "PICKUP CITY INVALID";
		public readonly string PickupStateInvalid = "PICKUP STATE INVALID";
		public readonly string PickupCountryInvalid = "PICKUP COUNTRY INVALID";
		public readonly string PickupDateInvalid = "PICKUP DATE INVALID";
		public readonly string ReturnLocationInvalid = "RETURN LOCATION INVALID";
		public readonly string ReturnCityInvalid = "RETURN CITY INVALID";
		public readonly string ReturnStateInvalid = "RETURN STATE INVALID";
		public readonly string ReturnCountryInvalid = "RETURN COUNTRY INVALID";
		public readonly string ReturnDateInvalid = "RETURN DATE INVALID";
		public readonly string ReturnMilesInvalid = "RETURN MILES INVALID";
		public readonly string VehicleClassIdInvalid = "VEHICLE CLASS ID INVALID";
		public readonly string ExtraChargeItemsInvalid = "EXTRA CHARGE ITEMS INVALID";
		public readonly string ExtraChargeAmountInvalid = "EXTRA CHARGE AMOUNT INVALID";
		/// <summary>
		/// ROOM# and FOLIO# put a hash mark right after the word, in the same style as TRANS# and
		/// ACCT#.
		/// </summary>
		public readonly string RoomInvalid = "ROOM# INVALID";
		public readonly string FolioInvalid = "FOLIO# INVALID";
		public readonly string ChargeTypeInvalid = "CHARGE TYPE INVALID";
		/// <summary>
		/// CHECK-IN and CHECK-OUT are hyphenated, so matching against a form with a space in place
		/// of the hyphen fails.
		/// </summary>
		public readonly string CheckInDateInvalid = "CHECK-IN DATE INVALID";
		public readonly string CheckOutDateInvalid = "CHECK-OUT DATE INVALID";
		public readonly string SpecialProgramInvalid = "SPECIAL PROGRAM INVALID";
		public readonly string DepartureAmountInvalid = "DEPARTURE AMOUNT INVALID";
		public readonly string StayDurationInvalid = "STAY DURATION INVALID";
		public readonly string RoomAmountInvalid = "ROOM AMOUNT INVALID";
		public readonly string RoomTaxInvalid = "ROOM TAX INVALID";
		public readonly string ItemTypeInvalid = "ITEM TYPE INVALID";
		public readonly string ItemAmountInvalid = "ITEM AMOUNT INVALID";
		public readonly string ItemCodeInvalid = "ITEM CODE INVALID";
		public readonly string NoShowFlagInvalid = "NO SHOW FLAG INVALID";
		public readonly string ScannerReaderInvalid = "SCANNER READER INVALID";
		public readonly string EwicItemLimitExceeded = "EWIC ITEM LIMIT EXCEEDED";
		public readonly string MultipleEntryFieldsNotAllowed = "MULTIPLE ENTRY FIELDS NOT ALLOWED";
		public readonly string InputTextTitleNotAllowed = "INPUT TEXT TITLE NOT ALLOWED";
		public readonly string MinLengthNotAllowed = "MIN LENGTH NOT ALLOWED";
		public readonly string MaxLengthNotAllowed = "MAX LENGTH NOT ALLOWED";
		public readonly string InputTypeNotAllowed = "INPUT TYPE NOT ALLOWED";
		public readonly string HmacEncryptionModeInvalid = "HMAC ENCRYPTION MODE INVALID";
		public readonly string FallbackToManualEntryFlagInvalid = "FALLBACK TO MANUAL ENTRY FLAG INVALID";
		public readonly string SwipeFlagDisabled = "SWIPE FLAG DISABLED";
		public readonly string CreditOnlyTryAnotherTenderOrTransactionType = "CREDIT ONLY, TRY ANOTHER TENDER OR TRANSACTION TYPE";
		public readonly string DebitOnlyTryAnotherTenderOrTransactionType = "DEBIT ONLY, TRY ANOTHER TENDER OR TRANSACTION TYPE";
		public readonly string CreditOrDebitOnlyTryAnotherTender = "CREDIT/DEBIT ONLY, TRY ANOTHER TENDER";
		public readonly string LodgingDataMismatch = "LODGING DATA MISMATCH";
		/// <summary>
		/// CoF INDICATOR INVALID is in mixed case, while the two initiator texts use COF in
		/// capitals. A case-sensitive search for COF finds the initiator texts but not this one.
		/// </summary>
		public readonly string CofIndicatorInvalid = "CoF INDICATOR INVALID";
		public readonly string OriginalTransactionIdentifierMissing = "ORIGINAL TRANSACTION IDENTIFIER MISSING";
		public readonly string OriginalTransactionIdentifierInvalid = "ORIGINAL TRANSACTION IDENTIFIER INVALID";
		public readonly string CofInitiatorMissing = "COF INITIATOR MISSING";
		public readonly string CofInitiatorInvalid = "COF INITIATOR INVALID";
		public readonly string GiftCardIndicatorInvalid = "GIFT CARD INDICATOR INVALID";
		public readonly string CurrentInstallmentNotAllowed = "CURRENT INSTALLMENT NOT ALLOWED";
		public readonly string StatementDescriptorInvalid = "STATEMENT DESCRIPTOR INVALID";
		public readonly string EmptyBatchReportList = "EMPTY BATCH REPORT LIST";
		public readonly string BatchNumberInvalid = "BATCH NUMBER INVALID";
		public readonly string PrinterMalfunction = "PRINTER MALFUNCTION";
		public readonly string BatchNumberNotExist = "BATCH NUMBER NOT EXIST";
		public readonly string UnsupportedBatchNumber = "UNSUPPORTED BATCH NUMBER";
		public readonly string ConfigurationTypeInvalid = "CONFIGURATION TYPE INVALID";
		public readonly string FuelAmountTooLarge = "FUEL AMOUNT TOO LARGE";
		public readonly string FleetProductDataNotAllowed = "FLEET PRODUCT DATA NOT ALLOWED";
		/// <summary>
		/// These texts spell NUMBER in full with no space and pair with the MISSING texts below.
		/// JOBNUMBER has no MISSING counterpart in that block.
		/// </summary>
		public readonly string VehiclenumberInvalid = "VEHICLENUMBER INVALID";
		public readonly string JobnumberInvalid = "JOBNUMBER INVALID";
		public readonly string EmployeenumberInvalid = "EMPLOYEENUMBER INVALID";
		public readonly string LicensenumberInvalid = "LICENSENUMBER INVALID";
		public readonly string DepartmentnumberInvalid = "DEPARTMENTNUMBER INVALID";
		/// <summary>
		/// Each fleet subject from HUBOMETER to UNIT PRICE has an INVALID text here and a MISSING
		/// text below, except RestrictionCodeInvalid, which has no MISSING pair.
		/// </summary>
		public readonly string HubometerInvalid = "HUBOMETER INVALID";
		public readonly string MaintenanceIdInvalid = "MAINTENANCE ID INVALID";
		/// <summary>
		/// FLEET PO NUMBER INVALID contains PoNumberInvalid's PO NUMBER INVALID, so a Contains test
		/// with the shorter text matches both.
		/// </summary>
		public readonly string FleetPoNumberInvalid = "FLEET PO NUMBER INVALID";
		public readonly string ReeferHoursInvalid = "REEFER HOURS INVALID";
		public readonly string RestrictionCodeInvalid = "RESTRICTION CODE INVALID";
		public readonly string TrailerIdInvalid = "TRAILER ID INVALID";
		public readonly string TripNumberInvalid = "TRIP NUMBER INVALID";
		public readonly string UnitIdInvalid = "UNIT ID INVALID";
		public readonly string AdditionalFleetData1Invalid = "ADDITIONAL FLEET DATA 1 INVALID";
		public readonly string AdditionalFleetData2Invalid = "ADDITIONAL FLEET DATA 2 INVALID";
		public readonly string ProductAmountInvalid = "PRODUCT AMOUNT INVALID";
		public readonly string ProductCodeInvalid = "PRODUCT CODE INVALID";
		/// <summary>
		/// QUANTITY INVALID is contained in ItemIndexQuantityInvalid's ITEMINDEX QUANTITY INVALID.
		/// </summary>
		public readonly string QuantityInvalid = "QUANTITY INVALID";
		public readonly string UnitOfMeasureInvalid = "UNIT OF MEASURE INVALID";
		public readonly string UnitPriceInvalid = "UNIT PRICE INVALID";
		public readonly string VehiclenumberMissing = "VEHICLENUMBER MISSING";
		public readonly string EmployeenumberMissing = "EMPLOYEENUMBER MISSING";
		public readonly string LicensenumberMissing = "LICENSENUMBER MISSING";
		public readonly string DepartmentnumberMissing = "DEPARTMENTNUMBER MISSING";
		public readonly string FleetProductDataMissing = "FLEET PRODUCT DATA MISSING";
		public readonly string ProductAmountMissing = "PRODUCT AMOUNT MISSING";
		public readonly string ProductCodeMissing = "PRODUCT CODE MISSING";
		public readonly string QuantityMissing = "QUANTITY MISSING";
		public readonly string UnitOfMeasureMissing = "UNIT OF MEASURE MISSING";
		public readonly string UnitPriceMissing = "UNIT PRICE MISSING";
		public readonly string HubometerMissing = "HUBOMETER MISSING";
		public readonly string MaintenanceIdMissing = "MAINTENANCE ID MISSING";
		public readonly string FleetPoNumberMissing = "FLEET PO NUMBER MISSING";
		public readonly string ReeferHoursMissing = "REEFER HOURS MISSING";
		public readonly string TrailerIdMissing = "TRAILER ID MISSING";
		public readonly string TripNumberMissing = "TRIP NUMBER MISSING";
		public readonly string UnitIdMissing = "UNIT ID MISSING";
		public readonly string AdditionalFleetData1Missing = "ADDITIONAL FLEET DATA 1 MISSING";
		public readonly string AdditionalFleetData2Missing = "ADDITIONAL FLEET DATA 2 MISSING";
		/// <summary>
		/// A prefix test on SIGN matches this text as well as SignInvalid, SignNotAllowed,
		/// SignFlagInvalid, SignUploadInvalid and SignatureFileNotExist, but not
		/// UnsupportSignature, where SIGNATURE comes last.
		/// </summary>
		public readonly string SignatureVerificationFailed = "SIGNATURE VERIFICATION FAILED";
		/// <summary>
		/// TYPE INVALID ends many texts in this table, such as EDC TYPE INVALID and KEY TYPE
		/// INVALID, so a suffix test on it matches far more than this field.
		/// </summary>
		public readonly string PurchaseTypeInvalid = "PURCHASE TYPE INVALID";
	}
}
