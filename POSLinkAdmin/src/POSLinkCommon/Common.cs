// Written for this tree from its callers: the framing helpers, the enum wire-code converters and the
// shared JSON settings that the packers, unpackers and the transport call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using POSLinkAdmin.Const;

namespace POSLinkCommon
{
    /// <summary>
    /// Framing: a request is STX, the command, FS-separated fields, ETX and one LRC byte, the XOR of
    /// every byte after STX up to and including ETX. Enum fields go on the wire as their value minus
    /// one in decimal (NotSet = 0 sends an empty field), and an empty or unknown field reads back as
    /// NotSet.
    /// </summary>
    internal static class Common
    {
        internal const string STX = "\u0002";
        internal const string ETX = "\u0003";
        internal const string FS = "\u001C";

        /// <summary>
        /// Log shared by every terminal of the process.
        /// </summary>
        internal static readonly Log Log = new Log();

        /// <summary>
        /// Known types of the JSON request frames; Tool adds its own list before packing.
        /// </summary>
        internal static readonly List<Type> KnowTypeList = new List<Type>();

        /// <summary>
        /// XOR of all bytes given.
        /// </summary>
        internal static byte CreateLrc(byte[] data)
        {
            byte lrc = 0;
            foreach (byte b in data)
            {
                // An empty array gives an LRC of 0.
                lrc ^= b;
            }
            return lrc;
        }

        /// <summary>
        /// Puts STX in front when the text lacks it, and appends the LRC of everything after STX.
        /// </summary>
        internal static byte[] AddStxAndLrc(string frame)
        {
            // Only one leading STX is dropped, and byte 2 is written back at index 0, so text that
            // already carries STX does not gain a second one. Text without ETX gets none added
            // here.
            if (frame.StartsWith(STX, StringComparison.Ordinal))
            {
                frame = frame.Substring(1);
            }
            // Lengths from here on are UTF-8 bytes, not characters, so a non-ASCII character adds
            // two or more bytes to the frame and to the XOR.
            byte[] data = Encoding.UTF8.GetBytes(frame);
            byte[] buffer = new byte[data.Length + 2];
            // This has the same value as STX, and CheckLrc tests the literals 2 and 3, so these
            // bytes and the constants must change together.
            buffer[0] = 2;
            Array.Copy(data, 0, buffer, 1, data.Length);
            buffer[data.Length + 1] = CreateLrc(data);
            return buffer;
        }

        /// <summary>
        /// True when the buffer is STX ... ETX LRC and the LRC matches.
        /// </summary>
        internal static bool CheckLrc(byte[] frame)
        {
            // A buffer that does not start with byte 2 and carry byte 3 second to last fails
            // before the XOR, so a frame without ETX is rejected even when its last byte is a
            // correct LRC. Three bytes is the shortest frame that can pass: STX, ETX and LRC.
            if (frame == null || frame.Length < 3 || frame[0] != 2 || frame[frame.Length - 2] != 3)
            {
                return false;
            }
            byte lrc = 0;
            // The loop stops one short of the end, so ETX is XORed in and the final LRC byte is
            // not. This matches AddStxAndLrc only when the text given there ends with ETX. For the
            // shortest frame, 02 03 03, the middle XOR is 03, which equals the last byte.
            for (int i = 1; i < frame.Length - 1; i++)
            {
                lrc ^= frame[i];
            }
            return lrc == frame[frame.Length - 1];
        }

        /// <summary>
        /// Pads the array with empty strings up to length, so fixed indexes can be read.
        /// </summary>
        internal static string[] FillStringArray(string[] values, int length)
        {
            if (values == null)
            {
                values = new string[0];
            }
            // An array that is already long enough is returned as it is, neither copied nor
            // truncated. Only a short one is replaced by a new array.
            if (values.Length >= length)
            {
                return values;
            }
            string[] filled = new string[length];
            for (int i = 0; i < length; i++)
            {
                // For example, ["a"] with length 3 gives ["a", "", ""].
                filled[i] = i < values.Length ? values[i] : "";
            }
            return filled;
        }

        /// <summary>
        /// Drops the separators that empty trailing fields leave at the end.
        /// </summary>
        internal static string RemoveUslessSeparator(string text, string separator)
        {
            // An empty separator returns early because EndsWith with an empty string is always
            // true, and the loop below would never end.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(separator))
            {
                return text;
            }
            // The loop repeats until no separator remains, so every empty trailing field goes:
            // "A|B||" with separator "|" becomes "A|B". Readers pad them back with
            // FillStringArray.
            while (text.EndsWith(separator, StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - separator.Length);
            }
            return text;
        }

        internal static string EncryptBase64Data(byte[] data)
        {
            // Null data becomes an empty field, so null and an empty array send the same text.
            return data == null ? "" : Convert.ToBase64String(data);
        }

        internal static byte[] DecodeBase64Data(string text)
        {
            // A null or empty string gives an empty array rather than null. Malformed Base64 makes
            // Convert.FromBase64String throw FormatException.
            return string.IsNullOrEmpty(text) ? new byte[0] : Convert.FromBase64String(text);
        }

        internal static DataContractJsonSerializerSettings GetJsonSerializerSettings(List<Type> knowTypeList)
        {
            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings();
            // No "__type" hints are written, so the JSON carries plain objects without type names.
            settings.EmitTypeInformation = EmitTypeInformation.Never;
            settings.KnownTypes = knowTypeList;
            // Dictionaries are written as JSON objects keyed by the dictionary keys, not as arrays
            // of Key/Value pairs.
            settings.UseSimpleDictionaryFormat = true;
            return settings;
        }

        internal static string ToCode<T>(T value) where T : struct, Enum
        {
            // Convert.ToInt32 throws OverflowException for an enum whose underlying value does not
            // fit in int.
            int number = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            // Zero and any negative value send an empty field, and value 3 is sent as "2". A
            // positive value that the enum does not declare is still sent.
            return number <= 0 ? "" : (number - 1).ToString(CultureInfo.InvariantCulture);
        }

        internal static T FromCode<T>(string text) where T : struct, Enum
        {
            int code;
            // NumberStyles.None admits digits only, so a sign, a decimal point or an inner space
            // fails the parse and yields the zero value. A number too large for int does the same.
            // Outer whitespace is trimmed first. Code "2" reads back as the member with value 3.
            if (string.IsNullOrEmpty(text) || !int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out code))
            {
                return default(T);
            }
            // Enum.ToObject accepts any integer, so IsDefined is what turns an undeclared code
            // into the zero value. For a flags enum, a combination that is not itself a declared
            // member also reads back as zero.
            T value = (T)Enum.ToObject(typeof(T), code + 1);
            return Enum.IsDefined(typeof(T), value) ? value : default(T);
        }

        /// <summary>
        /// "1" is true and "0" false; with emptyWhenFalse a false value sends an empty field.
        /// </summary>
        internal static string ParseBoolToString(bool value, bool emptyWhenFalse)
        {
            return value ? "1" : (emptyWhenFalse ? "" : "0");
        }

        internal static bool ParseStringToBool(string text, bool defaultValue)
        {
            // Only the exact strings "1" and "0" are recognised, so null, "", " 1" or "true" all
            // return defaultValue.
            if (text == "1")
            {
                return true;
            }
            if (text == "0")
            {
                return false;
            }
            return defaultValue;
        }

        internal static string[] ParseHardKeyListToStringList(HardKey[] keys)
        {
            // A null list stays null rather than becoming empty. Each NotSet key maps to an empty
            // string at its own position, so the lengths match.
            return keys == null ? null : keys.Select(ParseHardKeyToString).ToArray();
        }

        internal static HardKey[] ParseStringListToHardKeyList(string[] keys)
        {
            // Unknown or empty entries come back as NotSet in their position, so the result has as
            // many entries as the input.
            return keys == null ? null : keys.Select(ParseStringToHardKey).ToArray();
        }

        /// <summary>
        /// The manual entry field holds the enable code followed by the pinpad type code.
        /// </summary>
        internal static string ParseEntryFlagToString(PinpadEnableFlag enableFlag, PinpadTypeFlag typeFlag)
        {
            string enable = ParsePinpadEnableFlagToString(enableFlag);
            // When the enable flag is NotSet the whole field is empty, and the type flag is
            // dropped even if it is set. Enable value 2 with type value 1 gives "1" + "0" = "10",
            // and a NotSet type leaves just "1".
            return enable.Length == 0 ? "" : enable + ParsePinpadTypeFlagToString(typeFlag);
        }

        /// <summary>
        /// Every converter below goes through ToCode or FromCode, so each enum follows the same
        /// rule: its member with value 1 travels as "0", and NotSet as an empty field.
        /// </summary>
        internal static string ParseAppActivatedToString(AppActivated value) => ToCode(value);
        internal static string ParseBarcodeNameToString(BarcodeName value) => ToCode(value);
        internal static string ParseBarcodeTypeToString(BarcodeType value) => ToCode(value);
        internal static string ParseBatchReportPrintFlagToString(BatchReportPrintFlag value) => ToCode(value);
        internal static string ParseButtonTypeToString(ButtonType value) => ToCode(value);
        internal static string ParseCardInsertStatusToString(CardInsertStatus value) => ToCode(value);
        internal static string ParseCheckModeToString(CheckMode value) => ToCode(value);
        internal static string ParseConfigurePinTypeToString(ConfigurePinType value) => ToCode(value);
        internal static string ParseContinuousScreenToString(ContinuousScreen value) => ToCode(value);
        internal static string ParseCustomDataEncryptionTypeToString(CustomDataEncryptionType value) => ToCode(value);
        internal static string ParseCustomDataWorkModeToString(CustomDataWorkMode value) => ToCode(value);
        internal static string ParseDeleteSafConfirmationToString(DeleteSafConfirmation value) => ToCode(value);
        internal static string ParseDestinationKeyTypeToString(DestinationKeyType value) => ToCode(value);
        internal static string ParseEdcTypeToString(EdcType value) => ToCode(value);
        internal static string ParseEnableKeyTypeToString(EnableKeyType value) => ToCode(value);
        internal static string ParseEncryptionFlagToString(EncryptionFlag value) => ToCode(value);
        internal static string ParseEndTapToString(EndTap value) => ToCode(value);
        internal static string ParseEntryModeToString(EntryMode value) => ToCode(value);
        internal static string ParseExpiryDatePromptToString(ExpiryDatePrompt value) => ToCode(value);
        internal static string ParseFileTypeToString(FileType value) => ToCode(value);
        internal static string ParseHardKeyToString(HardKey value) => ToCode(value);
        internal static string ParseInputTextPromptToString(InputTextPrompt value) => ToCode(value);
        internal static string ParseInputTextTypeToString(InputTextType value) => ToCode(value);
        internal static string ParseInputTypeToString(InputType value) => ToCode(value);
        internal static string ParseItemDetailUnitToString(ItemDetailUnit value) => ToCode(value);
        internal static string ParseKeyTypeToString(KeyType value) => ToCode(value);
        internal static string ParseKsnFlagToString(KsnFlag value) => ToCode(value);
        internal static string ParseLabelPropertyToString(LabelProperty value) => ToCode(value);
        internal static string ParseLineItemActionToString(LineItemAction value) => ToCode(value);
        internal static string ParseLogTimeRangeToString(LogTimeRange value) => ToCode(value);
        internal static string ParseM1CommandTypeToString(M1CommandType value) => ToCode(value);
        internal static string ParseMacCalculationKeyTypeToString(MacCalculationKeyType value) => ToCode(value);
        internal static string ParseMacWorkModeToString(MacWorkMode value) => ToCode(value);
        internal static string ParseNewServiceTypeToString(NewServiceType value) => ToCode(value);
        internal static string ParseOseToPpseToString(OseToPpse value) => ToCode(value);
        internal static string ParsePasswordTypeToString(PasswordType value) => ToCode(value);
        internal static string ParsePinpadEnableFlagToString(PinpadEnableFlag value) => ToCode(value);
        internal static string ParsePinpadTypeFlagToString(PinpadTypeFlag value) => ToCode(value);
        internal static string ParsePinpadTypeToString(PinpadType value) => ToCode(value);
        internal static string ParseProtocolFlagToString(ProtocolFlag value) => ToCode(value);
        internal static string ParseReaderTypeToString(ReaderType value) => ToCode(value);
        internal static string ParseReceiptPrintFlagToString(ReceiptPrintFlag value) => ToCode(value);
        internal static string ParseSafModeToString(SafMode value) => ToCode(value);
        internal static string ParseSafUploadIndicatorToString(SafUploadIndicator value) => ToCode(value);
        internal static string ParseSafUploadModeToString(SafUploadMode value) => ToCode(value);
        internal static string ParseSecurityToString(Security value) => ToCode(value);
        internal static string ParseServiceStateToString(ServiceState value) => ToCode(value);
        internal static string ParseSignatureBoxTypeToString(SignatureBoxType value) => ToCode(value);
        internal static string ParseSignatureStatusToString(SignatureStatus value) => ToCode(value);
        internal static AppActivated ParseStringToAppActivated(string text) => FromCode<AppActivated>(text);
        internal static BarcodeName ParseStringToBarcodeName(string text) => FromCode<BarcodeName>(text);
        internal static BarcodeType ParseStringToBarcodeType(string text) => FromCode<BarcodeType>(text);
        internal static ButtonType ParseStringToButtonType(string text) => FromCode<ButtonType>(text);
        internal static CardInsertStatus ParseStringToCardInsertStatus(string text) => FromCode<CardInsertStatus>(text);
        internal static CheckMode ParseStringToCheckMode(string text) => FromCode<CheckMode>(text);
        internal static ConfigurePinType ParseStringToConfigurePinType(string text) => FromCode<ConfigurePinType>(text);
        internal static ContinuousScreen ParseStringToContinuousScreen(string text) => FromCode<ContinuousScreen>(text);
        internal static CustomDataEncryptionType ParseStringToCustomDataEncryptionType(string text) => FromCode<CustomDataEncryptionType>(text);
        internal static CustomDataWorkMode ParseStringToCustomDataWorkMode(string text) => FromCode<CustomDataWorkMode>(text);
        internal static DeleteSafConfirmation ParseStringToDeleteSafConfirmation(string text) => FromCode<DeleteSafConfirmation>(text);
        internal static DestinationKeyType ParseStringToDestinationKeyType(string text) => FromCode<DestinationKeyType>(text);
        internal static EdcType ParseStringToEdcType(string text) => FromCode<EdcType>(text);
        internal static EnableKeyType ParseStringToEnableKeyType(string text) => FromCode<EnableKeyType>(text);
        internal static EncryptionFlag ParseStringToEncryptionFlag(string text) => FromCode<EncryptionFlag>(text);
        internal static EndTap ParseStringToEndTap(string text) => FromCode<EndTap>(text);
        internal static EntryMode ParseStringToEntryMode(string text) => FromCode<EntryMode>(text);
        internal static ExpiryDatePrompt ParseStringToExpiryDatePrompt(string text) => FromCode<ExpiryDatePrompt>(text);
        internal static FileType ParseStringToFileType(string text) => FromCode<FileType>(text);
        internal static HardKey ParseStringToHardKey(string text) => FromCode<HardKey>(text);
        internal static InputTextPrompt ParseStringToInputTextPrompt(string text) => FromCode<InputTextPrompt>(text);
        internal static InputTextType ParseStringToInputTextType(string text) => FromCode<InputTextType>(text);
        internal static InputType ParseStringToInputType(string text) => FromCode<InputType>(text);
        internal static ItemDetailUnit ParseStringToItemDetailUnit(string text) => FromCode<ItemDetailUnit>(text);
        internal static KeyType ParseStringToKeyType(string text) => FromCode<KeyType>(text);
        internal static KsnFlag ParseStringToKsnFlag(string text) => FromCode<KsnFlag>(text);
        internal static LabelProperty ParseStringToLabelProperty(string text) => FromCode<LabelProperty>(text);
        internal static LineItemAction ParseStringToLineItemAction(string text) => FromCode<LineItemAction>(text);
        internal static LogTimeRange ParseStringToLogTimeRange(string text) => FromCode<LogTimeRange>(text);
        internal static M1CommandType ParseStringToM1CommandType(string text) => FromCode<M1CommandType>(text);
        internal static MacCalculationKeyType ParseStringToMacCalculationKeyType(string text) => FromCode<MacCalculationKeyType>(text);
        internal static MacWorkMode ParseStringToMacWorkMode(string text) => FromCode<MacWorkMode>(text);
        internal static NewServiceType ParseStringToNewServiceType(string text) => FromCode<NewServiceType>(text);
        internal static OseToPpse ParseStringToOseToPpse(string text) => FromCode<OseToPpse>(text);
        internal static PasswordType ParseStringToPasswordType(string text) => FromCode<PasswordType>(text);
        internal static PinpadEnableFlag ParseStringToPinpadEnableFlag(string text) => FromCode<PinpadEnableFlag>(text);
        internal static PinpadType ParseStringToPinpadType(string text) => FromCode<PinpadType>(text);
        internal static PinpadTypeFlag ParseStringToPinpadTypeFlag(string text) => FromCode<PinpadTypeFlag>(text);
        internal static ProtocolFlag ParseStringToProtocolFlag(string text) => FromCode<ProtocolFlag>(text);
        internal static ReaderType ParseStringToReaderType(string text) => FromCode<ReaderType>(text);
        internal static ReceiptPrintFlag ParseStringToReceiptPrintFlag(string text) => FromCode<ReceiptPrintFlag>(text);
        internal static SafMode ParseStringToSafMode(string text) => FromCode<SafMode>(text);
        internal static SafUploadIndicator ParseStringToSafUploadIndicator(string text) => FromCode<SafUploadIndicator>(text);
        internal static SafUploadMode ParseStringToSafUploadMode(string text) => FromCode<SafUploadMode>(text);
        internal static Security ParseStringToSecurity(string text) => FromCode<Security>(text);
        internal static ServiceState ParseStringToServiceState(string text) => FromCode<ServiceState>(text);
        internal static SignatureBoxType ParseStringToSignatureBoxType(string text) => FromCode<SignatureBoxType>(text);
        internal static SignatureStatus ParseStringToSignatureStatus(string text) => FromCode<SignatureStatus>(text);
        internal static TargetDevice ParseStringToTargetDevice(string text) => FromCode<TargetDevice>(text);
        internal static TextPushedMode ParseStringToTextPushedMode(string text) => FromCode<TextPushedMode>(text);
        internal static TokenCommand ParseStringToTokenCommand(string text) => FromCode<TokenCommand>(text);
        internal static TouchscreenStatus ParseStringToTouchscreenStatus(string text) => FromCode<TouchscreenStatus>(text);
        internal static TransactionType ParseStringToTransactionType(string text) => FromCode<TransactionType>(text);
        internal static UpdateOperation ParseStringToUpdateOperation(string text) => FromCode<UpdateOperation>(text);
        internal static UploadFlag ParseStringToUploadFlag(string text) => FromCode<UploadFlag>(text);
        internal static UrlMode ParseStringToUrlMode(string text) => FromCode<UrlMode>(text);
        internal static VasMode ParseStringToVasMode(string text) => FromCode<VasMode>(text);
        internal static VasResponseCode ParseStringToVasResponseCode(string text) => FromCode<VasResponseCode>(text);
        internal static string ParseTargetDeviceToString(TargetDevice value) => ToCode(value);
        internal static string ParseTextPushedModeToString(TextPushedMode value) => ToCode(value);
        internal static string ParseTokenCommandToString(TokenCommand value) => ToCode(value);
        internal static string ParseTouchscreenStatusToString(TouchscreenStatus value) => ToCode(value);
        internal static string ParseTransactionTypeToString(TransactionType value) => ToCode(value);
        internal static string ParseUpdateOperationToString(UpdateOperation value) => ToCode(value);
        internal static string ParseUploadFlagToString(UploadFlag value) => ToCode(value);
        internal static string ParseUrlModeToString(UrlMode value) => ToCode(value);
        internal static string ParseVasModeToString(VasMode value) => ToCode(value);
        internal static string ParseVasResponseCodeToString(VasResponseCode value) => ToCode(value);
    }
}
