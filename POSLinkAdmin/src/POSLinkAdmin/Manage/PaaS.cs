/*
 * Defines the request objects and nested data records for admin commands, each of which turns into
 * a framed byte message. Every value is held in a private string field. A public property exposes
 * that value, as an enum through the Common parse helpers or as raw text. An internal DataMember
 * property is the one the data-contract serializer reads, and it turns an empty string into null
 * so the member is left out of the output. Each request class has a PackJson method that passes
 * either itself or null, along with a fixed command name, to Tool.PackFrame. The non-request
 * classes have no PackJson and are serialized only as members of another object.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using POSLinkCommon;

namespace POSLinkAdmin.Manage {
  [DataContract, ComVisible(true), Guid("AF7AC737-FA99-4C2D-81C3-CF0E4AD29A62"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class GoogleSmartTapPushService {
    /// <summary>
    /// Holds the wire text rather than the enum, so a value set through the internal property is
    /// serialized exactly as given.
    /// </summary>
    private string _security;
    /// <summary>
    /// Object-typed members have no empty-string check, so they are omitted from the output only
    /// when they are null.
    /// </summary>
    private GoogleSmartTapCapBitmap _googleSmartTapCap;
    private string _collectId;
    /// <summary>
    /// The three arrays hold nested records serialized in place. A null array is omitted, but an
    /// empty array is not null and is still written as a member.
    /// </summary>
    private ServiceUsage[] _googleServiceUsage;
    private ServiceUpdate[] _googleServiceUpdate;
    private NewService[] _googleNewService;
    private string _endTap;

    /// <summary>
    /// Round-trips through Common: the setter stores ParseSecurityToString(value) and the getter
    /// re-parses the stored text each time it is read. A wire value that Common cannot map
    /// therefore surfaces only through this getter's behaviour.
    /// </summary>
    public Const.Security Security { get {return Common.ParseStringToSecurity(_security);} set {_security = Common.ParseSecurityToString(value);} }
    /// <summary>
    /// EmitDefaultValue = false drops the member when it is null, so returning null for "" keeps
    /// blank strings out of the output. For example, after setting security to "", this getter
    /// returns null and no security member is written. Order = 1 places it first among this class's
    /// members.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 1)] internal string security { get {if(string.IsNullOrEmpty(_security)){return null;} return _security;} set {_security = value;} }
    public GoogleSmartTapCapBitmap GoogleSmartTapCap { get {return _googleSmartTapCap;} set {_googleSmartTapCap = value;} }
    /// <summary>
    /// Shares the _googleSmartTapCap field with the public property. The two differ only in
    /// visibility, and only this one carries DataMember.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 2)] internal GoogleSmartTapCapBitmap googleSmartTapCap { get {return _googleSmartTapCap;} set {_googleSmartTapCap = value;} }
    public string CollectId { get {return _collectId;} set {_collectId = value;} }
    [DataMember(EmitDefaultValue = false, Order = 3)] internal string collectId { get {if(string.IsNullOrEmpty(_collectId)){return null;} return _collectId;} set {_collectId = value;} }
    public ServiceUsage[] GoogleServiceUsage { get {return _googleServiceUsage;} set {_googleServiceUsage = value;} }
    /// <summary>
    /// Order = 4 keeps this array after collectId and before googleServiceUpdate in the serialized
    /// member sequence.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 4)] internal ServiceUsage[] googleServiceUsage { get {return _googleServiceUsage;} set {_googleServiceUsage = value;} }
    public ServiceUpdate[] GoogleServiceUpdate { get {return _googleServiceUpdate;} set {_googleServiceUpdate = value;} }
    [DataMember(EmitDefaultValue = false, Order = 5)] internal ServiceUpdate[] googleServiceUpdate { get {return _googleServiceUpdate;} set {_googleServiceUpdate = value;} }
    public NewService[] GoogleNewService { get {return _googleNewService;} set {_googleNewService = value;} }
    [DataMember(EmitDefaultValue = false, Order = 6)] internal NewService[] googleNewService { get {return _googleNewService;} set {_googleNewService = value;} }
    /// <summary>
    /// Works the same way as Security, using Common's EndTap helpers. The enum is never stored,
    /// only its string form.
    /// </summary>
    public Const.EndTap EndTap { get {return Common.ParseStringToEndTap(_endTap);} set {_endTap = Common.ParseEndTapToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 7)] internal string endTap { get {if(string.IsNullOrEmpty(_endTap)){return null;} return _endTap;} set {_endTap = value;} }
  }

  /// <summary>
  /// Carries no fields, so there is nothing to serialize beyond the command name.
  /// </summary>
  [DataContract, ComVisible(true), Guid("0FA98EAC-7930-4694-BBC6-FA620916DF4A"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class InitRequest : Request {
    /// <summary>
    /// Passes null as the body, so the frame carries only the "Init" command.
    /// </summary>
    internal byte[] PackJson() {
      Tool tool = new Tool();

      // Tool is created fresh for each call, so no packing state carries over between requests.
      return tool.PackFrame(null, "Init");
    }
  }

  /// <summary>
  /// Every field is optional text. The enum-typed public properties convert through Common, and the
  /// internal ones hand raw strings to the serializer.
  /// </summary>
  [DataContract, ComVisible(true), Guid("BC61664A-4FF2-42EE-AAD7-74BA7387E5B3"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class InputAccountRequest : Request {
    /// <summary>
    /// All fourteen fields are strings even where the public side is an enum, so "unset" is
    /// represented as null or empty text.
    /// </summary>
    private string _magneticSwipePinpadEnableFlag;
    private string _manualPinpadEnableFlag;
    private string _manualPinpadTypeFlag;
    private string _contactlessPinpadEnableFlag;
    private string _scannerPinpadEnableFlag;
    private string _expiryDatePrompt;
    private string _timeout;
    private string _encryptionFlag;
    private string _keySlot;
    private string _minAccountLength;
    private string _maxAccountLength;
    private string _edcType;
    private string _transactionType;
    private string _continuousScreen;

    /// <summary>
    /// The setter stores Common.ParsePinpadEnableFlagToString(value), and the getter parses the
    /// stored text back on every read. The four pinpad enable flags share these helpers.
    /// </summary>
    public Const.PinpadEnableFlag MagneticSwipePinpadEnableFlag { get {return Common.ParseStringToPinpadEnableFlag(_magneticSwipePinpadEnableFlag);} set {_magneticSwipePinpadEnableFlag = Common.ParsePinpadEnableFlagToString(value);} }
    /// <summary>
    /// Returns null for an empty string, which makes PackJson treat the flag as unset and lets
    /// EmitDefaultValue omit it.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 1)] internal string magneticSwipePinpadEnableFlag { get {if(string.IsNullOrEmpty(_magneticSwipePinpadEnableFlag)){return null;} return _magneticSwipePinpadEnableFlag;} set {_magneticSwipePinpadEnableFlag = value;} }
    public Const.PinpadEnableFlag ManualPinpadEnableFlag { get {return Common.ParseStringToPinpadEnableFlag(_manualPinpadEnableFlag);} set {_manualPinpadEnableFlag = Common.ParsePinpadEnableFlagToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 2)] internal string manualPinpadEnableFlag { get {if(string.IsNullOrEmpty(_manualPinpadEnableFlag)){return null;} return _manualPinpadEnableFlag;} set {_manualPinpadEnableFlag = value;} }
    public Const.PinpadTypeFlag ManualPinpadTypeFlag { get {return Common.ParseStringToPinpadTypeFlag(_manualPinpadTypeFlag);} set {_manualPinpadTypeFlag = Common.ParsePinpadTypeFlagToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 3)] internal string manualPinpadTypeFlag { get {if(string.IsNullOrEmpty(_manualPinpadTypeFlag)){return null;} return _manualPinpadTypeFlag;} set {_manualPinpadTypeFlag = value;} }
    public Const.PinpadEnableFlag ContactlessPinpadEnableFlag { get {return Common.ParseStringToPinpadEnableFlag(_contactlessPinpadEnableFlag);} set {_contactlessPinpadEnableFlag = Common.ParsePinpadEnableFlagToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 4)] internal string contactlessPinpadEnableFlag { get {if(string.IsNullOrEmpty(_contactlessPinpadEnableFlag)){return null;} return _contactlessPinpadEnableFlag;} set {_contactlessPinpadEnableFlag = value;} }
    public Const.PinpadEnableFlag ScannerPinpadEnableFlag { get {return Common.ParseStringToPinpadEnableFlag(_scannerPinpadEnableFlag);} set {_scannerPinpadEnableFlag = Common.ParsePinpadEnableFlagToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 5)] internal string scannerPinpadEnableFlag { get {if(string.IsNullOrEmpty(_scannerPinpadEnableFlag)){return null;} return _scannerPinpadEnableFlag;} set {_scannerPinpadEnableFlag = value;} }
    public Const.ExpiryDatePrompt ExpiryDatePrompt { get {return Common.ParseStringToExpiryDatePrompt(_expiryDatePrompt);} set {_expiryDatePrompt = Common.ParseExpiryDatePromptToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 6)] internal string expiryDatePrompt { get {if(string.IsNullOrEmpty(_expiryDatePrompt)){return null;} return _expiryDatePrompt;} set {_expiryDatePrompt = value;} }
    /// <summary>
    /// Timeout, KeySlot and the length limits are passed through as plain text with no numeric
    /// parsing or range check here.
    /// </summary>
    public string Timeout { get {return _timeout;} set {_timeout = value;} }
    [DataMember(EmitDefaultValue = false, Order = 7)] internal string timeout { get {if(string.IsNullOrEmpty(_timeout)){return null;} return _timeout;} set {_timeout = value;} }
    public Const.EncryptionFlag EncryptionFlag { get {return Common.ParseStringToEncryptionFlag(_encryptionFlag);} set {_encryptionFlag = Common.ParseEncryptionFlagToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 8)] internal string encryptionFlag { get {if(string.IsNullOrEmpty(_encryptionFlag)){return null;} return _encryptionFlag;} set {_encryptionFlag = value;} }
    public string KeySlot { get {return _keySlot;} set {_keySlot = value;} }
    [DataMember(EmitDefaultValue = false, Order = 9)] internal string keySlot { get {if(string.IsNullOrEmpty(_keySlot)){return null;} return _keySlot;} set {_keySlot = value;} }
    public string MinAccountLength { get {return _minAccountLength;} set {_minAccountLength = value;} }
    [DataMember(EmitDefaultValue = false, Order = 10)] internal string minAccountLength { get {if(string.IsNullOrEmpty(_minAccountLength)){return null;} return _minAccountLength;} set {_minAccountLength = value;} }
    public string MaxAccountLength { get {return _maxAccountLength;} set {_maxAccountLength = value;} }
    [DataMember(EmitDefaultValue = false, Order = 11)] internal string maxAccountLength { get {if(string.IsNullOrEmpty(_maxAccountLength)){return null;} return _maxAccountLength;} set {_maxAccountLength = value;} }
    public Const.EdcType EdcType { get {return Common.ParseStringToEdcType(_edcType);} set {_edcType = Common.ParseEdcTypeToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 12)] internal string edcType { get {if(string.IsNullOrEmpty(_edcType)){return null;} return _edcType;} set {_edcType = value;} }
    public Const.TransactionType TransactionType { get {return Common.ParseStringToTransactionType(_transactionType);} set {_transactionType = Common.ParseTransactionTypeToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 13)] internal string transactionType { get {if(string.IsNullOrEmpty(_transactionType)){return null;} return _transactionType;} set {_transactionType = value;} }
    public Const.ContinuousScreen ContinuousScreen { get {return Common.ParseStringToContinuousScreen(_continuousScreen);} set {_continuousScreen = Common.ParseContinuousScreenToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 14)] internal string continuousScreen { get {if(string.IsNullOrEmpty(_continuousScreen)){return null;} return _continuousScreen;} set {_continuousScreen = value;} }

    /// <summary>
    /// Sends this object as the body if at least one member is non-empty, and otherwise sends no
    /// body. The checks are tested in declaration order, but every branch does the same thing, so
    /// the order does not change the result. For example, with only Timeout = "30" set, the first
    /// six checks fail, the timeout check packs this, and the output holds just the timeout member.
    /// </summary>
    internal byte[] PackJson() {
      Tool tool = new Tool();

      // The checks read the internal properties, not the fields, so a field holding "" counts as
      // unset.
      if (magneticSwipePinpadEnableFlag != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (manualPinpadEnableFlag != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (manualPinpadTypeFlag != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (contactlessPinpadEnableFlag != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (scannerPinpadEnableFlag != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (expiryDatePrompt != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (timeout != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (encryptionFlag != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (keySlot != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (minAccountLength != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (maxAccountLength != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (edcType != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (transactionType != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      if (continuousScreen != null) {
        return tool.PackFrame(this, "InputAccount");
      }

      // Reached when all fourteen internal properties return null. For example, a request whose
      // fields are all null or "" produces the same frame as one with nothing set.
      return tool.PackFrame(null, "InputAccount");
    }
  }

  /// <summary>
  /// Serialized as an element of the googleNewService array, not packed on its own. Type is an enum
  /// on the public side and text on the wire.
  /// </summary>
  [DataContract, ComVisible(true), Guid("1D64F123-B5F5-4532-A060-0484BF7344BF"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class NewService {
    private string _type;
    private string _title;
    private string _url;

    public Const.NewServiceType Type { get {return Common.ParseStringToNewServiceType(_type);} set {_type = Common.ParseNewServiceTypeToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 1)] internal string type { get {if(string.IsNullOrEmpty(_type)){return null;} return _type;} set {_type = value;} }
    public string Title { get {return _title;} set {_title = value;} }
    [DataMember(EmitDefaultValue = false, Order = 2)] internal string title { get {if(string.IsNullOrEmpty(_title)){return null;} return _title;} set {_title = value;} }
    public string Url { get {return _url;} set {_url = value;} }
    [DataMember(EmitDefaultValue = false, Order = 3)] internal string url { get {if(string.IsNullOrEmpty(_url)){return null;} return _url;} set {_url = value;} }
  }

  /// <summary>
  /// Unlike the other requests, the print flag is stored as the enum value itself rather than as
  /// text.
  /// </summary>
  [DataContract, ComVisible(true), Guid("3C49F9B4-4111-4182-91B7-3AC759F5C2D2"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class PrintBatchReportRequest : Request {
    private string _batchNumber;
    /// <summary>
    /// As a value type it is never null. Unassigned, it holds the enum's default value.
    /// </summary>
    private Const.BatchReportPrintFlag _printFlag;

    public string BatchNumber { get {return _batchNumber;} set {_batchNumber = value;} }
    [DataMember(EmitDefaultValue = false, Order = 1)] internal string batchNumber { get {if(string.IsNullOrEmpty(_batchNumber)){return null;} return _batchNumber;} set {_batchNumber = value;} }
    /// <summary>
    /// There is no Common conversion here, so the public and internal properties expose the same
    /// enum value.
    /// </summary>
    public Const.BatchReportPrintFlag PrintFlag { get {return _printFlag;} set {_printFlag = value;} }
    /// <summary>
    /// With EmitDefaultValue = false, the serializer omits this member whenever it equals the
    /// enum's default value, which is the member whose underlying value is zero.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 2)] internal Const.BatchReportPrintFlag printFlag { get {return _printFlag;} set {_printFlag = value;} }

    /// <summary>
    /// Both paths pass this, so the body is always the object and batchNumber only decides whether
    /// its member appears. For example, a null BatchNumber still yields a frame built from this,
    /// carrying printFlag if it is non-default.
    /// </summary>
    internal byte[] PackJson() {
      Tool tool = new Tool();

      if (batchNumber != null) {
        return tool.PackFrame(this, "PrintBatchReport");
      }

      // Reached when batchNumber is null or "". The body is still this, not null.
      return tool.PackFrame(this, "PrintBatchReport");
    }
  }

  /// <summary>
  /// Has no fields, so only the "Reboot" command name is framed.
  /// </summary>
  [DataContract, ComVisible(true), Guid("A5EA8D34-3B29-4138-8358-AA72172C639E"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class RebootRequest : Request {
    internal byte[] PackJson() {
      Tool tool = new Tool();

      // The null body means PackFrame gets no object to serialize for this command.
      return tool.PackFrame(null, "Reboot");
    }
  }

  /// <summary>
  /// All six fields are optional strings, and EdcType and ReceiptPrintFlag convert through Common
  /// like the other enum-backed members.
  /// </summary>
  [DataContract, ComVisible(true), Guid("0FFFFEE7-7E6F-44E9-A24B-017D088556FC"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class ReprintRequest : Request {
    private string _printLastReceipt;
    private string _edcType;
    private string _originalReferenceNumber;
    private string _authorizationCode;
    private string _ecrReferenceNumber;
    private string _receiptPrintFlag;

    /// <summary>
    /// PrintLastReceipt is plain text with no enum conversion, so any string is forwarded as given.
    /// </summary>
    public string PrintLastReceipt { get {return _printLastReceipt;} set {_printLastReceipt = value;} }
    [DataMember(EmitDefaultValue = false, Order = 1)] internal string printLastReceipt { get {if(string.IsNullOrEmpty(_printLastReceipt)){return null;} return _printLastReceipt;} set {_printLastReceipt = value;} }
    public Const.EdcType EdcType { get {return Common.ParseStringToEdcType(_edcType);} set {_edcType = Common.ParseEdcTypeToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 2)] internal string edcType { get {if(string.IsNullOrEmpty(_edcType)){return null;} return _edcType;} set {_edcType = value;} }
    public string OriginalReferenceNumber { get {return _originalReferenceNumber;} set {_originalReferenceNumber = value;} }
    [DataMember(EmitDefaultValue = false, Order = 3)] internal string originalReferenceNumber { get {if(string.IsNullOrEmpty(_originalReferenceNumber)){return null;} return _originalReferenceNumber;} set {_originalReferenceNumber = value;} }
    public string AuthorizationCode { get {return _authorizationCode;} set {_authorizationCode = value;} }
    [DataMember(EmitDefaultValue = false, Order = 4)] internal string authorizationCode { get {if(string.IsNullOrEmpty(_authorizationCode)){return null;} return _authorizationCode;} set {_authorizationCode = value;} }
    public string EcrReferenceNumber { get {return _ecrReferenceNumber;} set {_ecrReferenceNumber = value;} }
    [DataMember(EmitDefaultValue = false, Order = 5)] internal string ecrReferenceNumber { get {if(string.IsNullOrEmpty(_ecrReferenceNumber)){return null;} return _ecrReferenceNumber;} set {_ecrReferenceNumber = value;} }
    public Const.ReceiptPrintFlag ReceiptPrintFlag { get {return Common.ParseStringToReceiptPrintFlag(_receiptPrintFlag);} set {_receiptPrintFlag = Common.ParseReceiptPrintFlagToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 6)] internal string receiptPrintFlag { get {if(string.IsNullOrEmpty(_receiptPrintFlag)){return null;} return _receiptPrintFlag;} set {_receiptPrintFlag = value;} }

    /// <summary>
    /// Follows the same pattern as InputAccountRequest's PackJson: the first non-null internal
    /// member causes this to be packed, and every branch is identical.
    /// </summary>
    internal byte[] PackJson() {
      Tool tool = new Tool();

      if (printLastReceipt != null) {
        return tool.PackFrame(this, "Reprint");
      }

      if (edcType != null) {
        return tool.PackFrame(this, "Reprint");
      }

      if (originalReferenceNumber != null) {
        return tool.PackFrame(this, "Reprint");
      }

      if (authorizationCode != null) {
        return tool.PackFrame(this, "Reprint");
      }

      if (ecrReferenceNumber != null) {
        return tool.PackFrame(this, "Reprint");
      }

      if (receiptPrintFlag != null) {
        return tool.PackFrame(this, "Reprint");
      }

      // Reached only when all six internal properties are null, meaning every field is null or
      // empty.
      return tool.PackFrame(null, "Reprint");
    }
  }

  /// <summary>
  /// Carries no fields. PackJson sends just the "ResetScreen" command with a null body.
  /// </summary>
  [DataContract, ComVisible(true), Guid("A53BBC2A-6735-4AAD-942B-ED0FB6948029"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class ResetScreenRequest : Request {
    internal byte[] PackJson() {
      Tool tool = new Tool();

      return tool.PackFrame(null, "ResetScreen");
    }
  }

  /// <summary>
  /// Used as an element of GoogleSmartTapPushService's googleServiceUpdate array. It has no
  /// PackJson of its own.
  /// </summary>
  [DataContract, ComVisible(true), Guid("90F13520-B93B-4A0D-95FA-7BA922957421"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class ServiceUpdate {
    private string _updateId;
    private string _updateOperation;
    private string _updatePayload;

    public string UpdateId { get {return _updateId;} set {_updateId = value;} }
    [DataMember(EmitDefaultValue = false, Order = 1)] internal string updateId { get {if(string.IsNullOrEmpty(_updateId)){return null;} return _updateId;} set {_updateId = value;} }
    /// <summary>
    /// Stored as the string from ParseUpdateOperationToString, and re-parsed by
    /// ParseStringToUpdateOperation on each read.
    /// </summary>
    public Const.UpdateOperation UpdateOperation { get {return Common.ParseStringToUpdateOperation(_updateOperation);} set {_updateOperation = Common.ParseUpdateOperationToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 2)] internal string updateOperation { get {if(string.IsNullOrEmpty(_updateOperation)){return null;} return _updateOperation;} set {_updateOperation = value;} }
    public string UpdatePayload { get {return _updatePayload;} set {_updatePayload = value;} }
    [DataMember(EmitDefaultValue = false, Order = 3)] internal string updatePayload { get {if(string.IsNullOrEmpty(_updatePayload)){return null;} return _updatePayload;} set {_updatePayload = value;} }
  }

  /// <summary>
  /// Used as an element of GoogleSmartTapPushService's googleServiceUsage array. Its members are
  /// serialized in the order usageId, state, title, describe.
  /// </summary>
  [DataContract, ComVisible(true), Guid("942F6C89-D3AE-4135-A74E-FD8F416FA3A2"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class ServiceUsage {
    private string _usageId;
    private string _state;
    private string _title;
    private string _describe;

    public string UsageId { get {return _usageId;} set {_usageId = value;} }
    [DataMember(EmitDefaultValue = false, Order = 1)] internal string usageId { get {if(string.IsNullOrEmpty(_usageId)){return null;} return _usageId;} set {_usageId = value;} }
    /// <summary>
    /// State goes through Common's ServiceState helpers in both directions. The other three members
    /// are raw text.
    /// </summary>
    public Const.ServiceState State { get {return Common.ParseStringToServiceState(_state);} set {_state = Common.ParseServiceStateToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 2)] internal string state { get {if(string.IsNullOrEmpty(_state)){return null;} return _state;} set {_state = value;} }
    public string Title { get {return _title;} set {_title = value;} }
    [DataMember(EmitDefaultValue = false, Order = 3)] internal string title { get {if(string.IsNullOrEmpty(_title)){return null;} return _title;} set {_title = value;} }
    public string Describe { get {return _describe;} set {_describe = value;} }
    [DataMember(EmitDefaultValue = false, Order = 4)] internal string describe { get {if(string.IsNullOrEmpty(_describe)){return null;} return _describe;} set {_describe = value;} }
  }

  /// <summary>
  /// VasMode is text-backed, while the VAS data is a nested object serialized in place.
  /// </summary>
  [DataContract, ComVisible(true), Guid("A3C507F2-CFD9-4CCE-B04F-8B08A025D2E7"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class SetApplePayVasParametersRequest : Request {
    private string _vasMode;
    private ApplePayVas _applePayVasData;

    public Const.VasMode VasMode { get {return Common.ParseStringToVasMode(_vasMode);} set {_vasMode = Common.ParseVasModeToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 1)] internal string vasMode { get {if(string.IsNullOrEmpty(_vasMode)){return null;} return _vasMode;} set {_vasMode = value;} }
    public ApplePayVas ApplePayVasData { get {return _applePayVasData;} set {_applePayVasData = value;} }
    /// <summary>
    /// Has no empty check. A non-null ApplePayVas is written even if all of its own members end up
    /// omitted.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 2)] internal ApplePayVas applePayVasData { get {return _applePayVasData;} set {_applePayVasData = value;} }

    /// <summary>
    /// Packs this if the mode is non-empty or the data object is non-null. If neither is set, the
    /// body is null.
    /// </summary>
    internal byte[] PackJson() {
      Tool tool = new Tool();

      if (vasMode != null) {
        return tool.PackFrame(this, "SetApplePayVasParameters");
      }

      if (applePayVasData != null) {
        return tool.PackFrame(this, "SetApplePayVasParameters");
      }

      // For example, VasMode never set and ApplePayVasData null leads here and frames only the
      // command name.
      return tool.PackFrame(null, "SetApplePayVasParameters");
    }
  }

  /// <summary>
  /// Has the same two-member shape as SetApplePayVasParametersRequest, with a GoogleSmartTap object
  /// as the data.
  /// </summary>
  [DataContract, ComVisible(true), Guid("CC67C09A-8726-4CEA-9024-E689C7E85567"), ClassInterface(ClassInterfaceType.AutoDual)]
  public class SetGoogleSmartTapParametersRequest : Request {
    private string _vasMode;
    private GoogleSmartTap _googleSmartTapData;

    public Const.VasMode VasMode { get {return Common.ParseStringToVasMode(_vasMode);} set {_vasMode = Common.ParseVasModeToString(value);} }
    [DataMember(EmitDefaultValue = false, Order = 1)] internal string vasMode { get {if(string.IsNullOrEmpty(_vasMode)){return null;} return _vasMode;} set {_vasMode = value;} }
    public GoogleSmartTap GoogleSmartTapData { get {return _googleSmartTapData;} set {_googleSmartTapData = value;} }
    /// <summary>
    /// Only null is treated as unset for this object. Its contents are not inspected.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 2)] internal GoogleSmartTap googleSmartTapData { get {return _googleSmartTapData;} set {_googleSmartTapData = value;} }

    /// <summary>
    /// Packs this when vasMode is non-empty or googleSmartTapData is non-null, and otherwise packs
    /// null.
    /// </summary>
    internal byte[] PackJson() {
      Tool tool = new Tool();

      if (vasMode != null) {
        return tool.PackFrame(this, "SetGoogleSmartTapParameters");
      }

      if (googleSmartTapData != null) {
        return tool.PackFrame(this, "SetGoogleSmartTapParameters");
      }

      // Reached only when vasMode is null or empty and googleSmartTapData is null.
      return tool.PackFrame(null, "SetGoogleSmartTapParameters");
    }
  }
}
