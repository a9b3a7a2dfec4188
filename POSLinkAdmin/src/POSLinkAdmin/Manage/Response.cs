/*
 * Response types for Manage transactions, plus two types that use a delimited text frame instead
 * of JSON. Each JSON response's UnPackJson takes the bytes JsonResponseMainModule.GetProperty
 * returns from the buffer, deserializes a new instance of its own type with Tool's serializer
 * settings, and copies the decoded values into this. Any exception turns into a false return.
 * GetUpdateFileInfoReq builds a frame from STX, FS-separated fields, ETX and a trailing LRC byte.
 * GetUpdateFileInfoRsp splits a reply frame on FS into named fields. UploadLogRsp only holds
 * values.
 */
using POSLinkAdmin.Util;
using POSLinkCommon;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace POSLinkAdmin.Manage {
    // Txn: ResetScreenRsp
    [DataContract]
    [Guid("0EF497B4-F819-4F58-8333-7DC290F547A9")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ResetScreenResponse : Response {
        
        /// <summary>
        /// Deserializes into a separate object and then copies across, because
        /// DataContractJsonSerializer creates a new instance and cannot fill this one directly.
        /// </summary>
        internal bool UnPackJson(byte[] buffer){
            try{
                Tool tool = new Tool();
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(ResetScreenResponse), tool.GetJsonSerializerSettings());
                // Only the bytes GetProperty returns are parsed, not the whole buffer.
                MemoryStream ms = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                // The "as" cast yields null if the result is not a ResetScreenResponse. The copy
                // on the next line would then throw, which the catch turns into a false return.
                ResetScreenResponse reponse = js.ReadObject(ms) as ResetScreenResponse;
                // Only ResponseCode and ResponseMessage are copied, since this type declares no
                // fields of its own.
                this.ResponseCode = reponse.ResponseCode;
                this.ResponseMessage = reponse.ResponseMessage;
            }
            catch(Exception){
                return false;
            }
            return true;
        }
    }

    // Txn: SetApplePayVasParametersRsp
    [DataContract]
    [Guid("A7CD8F07-B6B3-425E-A230-45D3FCD56564")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SetApplePayVasParametersResponse : Response {
        
        /// <summary>
        /// Same flow as ResetScreenResponse. Only the type passed to the serializer and used in the
        /// cast differs, and the two must name the same class.
        /// </summary>
        internal bool UnPackJson(byte[] buffer){
            try{
                Tool tool = new Tool();
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(SetApplePayVasParametersResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                SetApplePayVasParametersResponse reponse = js.ReadObject(ms) as SetApplePayVasParametersResponse;
                this.ResponseCode = reponse.ResponseCode;
                this.ResponseMessage = reponse.ResponseMessage;
            }
            catch(Exception){
                return false;
            }
            return true;
        }
    }

    // Txn: SetGoogleSmartTapParametersRsp
    [DataContract]
    [Guid("6961E226-6FAC-4E16-8E7B-EDF9707FCA19")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SetGoogleSmartTapParametersResponse : Response {
        
        /// <summary>
        /// A buffer whose JSON does not match SetGoogleSmartTapParametersResponse fails in the
        /// serializer or the cast and returns false.
        /// </summary>
        internal bool UnPackJson(byte[] buffer){
            try{
                Tool tool = new Tool();
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(SetGoogleSmartTapParametersResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                SetGoogleSmartTapParametersResponse reponse = js.ReadObject(ms) as SetGoogleSmartTapParametersResponse;
                this.ResponseCode = reponse.ResponseCode;
                this.ResponseMessage = reponse.ResponseMessage;
            }
            catch(Exception){
                return false;
            }
            return true;
        }
    }

    // Txn: SetSafParametersRsp
    [DataContract]
    [Guid("23F56148-D611-4337-BE6D-FB72CFAE9006")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SetSafParametersResponse : Response {
        
        /// <summary>
        /// SetSafParametersResponse carries only the base code and message, so those two fields are
        /// all that is copied.
        /// </summary>
        internal bool UnPackJson(byte[] buffer){
            try{
                Tool tool = new Tool();
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(SetSafParametersResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                SetSafParametersResponse reponse = js.ReadObject(ms) as SetSafParametersResponse;
                this.ResponseCode = reponse.ResponseCode;
                this.ResponseMessage = reponse.ResponseMessage;
            }
            catch(Exception){
                return false;
            }
            return true;
        }
    }

    // Txn: SetVariableRsp
    [DataContract]
    [Guid("976EC942-CEA3-4D50-ABD5-F44E82B2E530")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SetVariableResponse : Response {
        /// <summary>
        /// One backing field serves both the public MultiMerchant and the internal multiMerchant,
        /// so a value set by deserialization can be read through the public property.
        /// </summary>
        private MultiMerchant _multiMerchant;
        public MultiMerchant MultiMerchant {
            get {
                return _multiMerchant;
            }
            set {
                _multiMerchant = value;
            }
        }
        /// <summary>
        /// Order 3 places multiMerchant after any lower-ordered members in the data contract. The
        /// getter has no null-for-empty conversion, because the value is an object rather than a
        /// string.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal MultiMerchant multiMerchant {
            get {
                return _multiMerchant;
            }
            set {
                _multiMerchant = value;
            }
        }
        
        internal bool UnPackJson(byte[] buffer){
            try{
                Tool tool = new Tool();
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(SetVariableResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                SetVariableResponse reponse = js.ReadObject(ms) as SetVariableResponse;
                this.ResponseCode = reponse.ResponseCode;
                this.ResponseMessage = reponse.ResponseMessage;
                // Copies the decoded MultiMerchant after the code and message. If the JSON has no
                // multiMerchant member, this sets the property to the value the deserializer left,
                // typically the type's default.
                this.MultiMerchant = reponse.MultiMerchant;
            }
            catch(Exception){
                return false;
            }
            return true;
        }
    }

    // Txn: TokenAdministrativeRsp
    [DataContract]
    [Guid("B5BEF85E-FFA1-4BA6-90BE-22C2AF1FF0B4")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class TokenAdministrativeResponse : Response {
        /// <summary>
        /// Each string field backs one public property and one internal DataMember property,
        /// following the same pattern as the request classes.
        /// </summary>
        private string _token;
        private string _tokenSn;
        private string _maskedPan;
        private string _expiryDate;
        public string Token {
            get {
                return _token;
            }
            set {
                _token = value;
            }
        }
        /// <summary>
        /// An empty token serializes as absent instead of "", because the getter returns null and
        /// EmitDefaultValue is false. Orders 3 to 6 fix the member order for token, tokenSn,
        /// maskedPan and expiryDate.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string token {
            get {
                if(string.IsNullOrEmpty(_token))
                    return null;
                return _token;
            }
            set {
                _token = value;
            }
        }
        public string TokenSn {
            get {
                return _tokenSn;
            }
            set {
                _tokenSn = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string tokenSn {
            get {
                if(string.IsNullOrEmpty(_tokenSn))
                    return null;
                return _tokenSn;
            }
            set {
                _tokenSn = value;
            }
        }
        public string MaskedPan {
            get {
                return _maskedPan;
            }
            set {
                _maskedPan = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string maskedPan {
            get {
                if(string.IsNullOrEmpty(_maskedPan))
                    return null;
                return _maskedPan;
            }
            set {
                _maskedPan = value;
            }
        }
        public string ExpiryDate {
            get {
                return _expiryDate;
            }
            set {
                _expiryDate = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string expiryDate {
            get {
                if(string.IsNullOrEmpty(_expiryDate))
                    return null;
                return _expiryDate;
            }
            set {
                _expiryDate = value;
            }
        }
        
        internal bool UnPackJson(byte[] buffer){
            try{
                Tool tool = new Tool();
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(TokenAdministrativeResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                TokenAdministrativeResponse reponse = js.ReadObject(ms) as TokenAdministrativeResponse;
                this.ResponseCode = reponse.ResponseCode;
                this.ResponseMessage = reponse.ResponseMessage;
                // The four token fields are copied through their public setters, so they arrive
                // exactly as the deserializer stored them, empty or null included.
                this.Token = reponse.Token;
                this.TokenSn = reponse.TokenSn;
                this.MaskedPan = reponse.MaskedPan;
                this.ExpiryDate = reponse.ExpiryDate;
            }
            catch(Exception){
                return false;
            }
            return true;
        }
    }

    // Txn: UpdatePaymentParametersRsp
    [DataContract]
    [Guid("A7B04C08-7013-4E28-ABD0-FD606216185E")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class UpdatePaymentParametersResponse : Response {
        
        /// <summary>
        /// UpdatePaymentParametersResponse, UpdateResourceFileResponse, UploadLogsResponse and
        /// VasPushDataResponse each copy only the base code and message.
        /// </summary>
        internal bool UnPackJson(byte[] buffer){
            try{
                Tool tool = new Tool();
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(UpdatePaymentParametersResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                UpdatePaymentParametersResponse reponse = js.ReadObject(ms) as UpdatePaymentParametersResponse;
                this.ResponseCode = reponse.ResponseCode;
                this.ResponseMessage = reponse.ResponseMessage;
            }
            catch(Exception){
                return false;
            }
            return true;
        }
    }

    // Txn: UpdateResourceFileRsp
    [DataContract]
    [Guid("2145CE6B-4C72-4464-B4DD-BD164DCE347B")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class UpdateResourceFileResponse : Response {
        
        internal bool UnPackJson(byte[] buffer){
            try{
                Tool tool = new Tool();
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(UpdateResourceFileResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                UpdateResourceFileResponse reponse = js.ReadObject(ms) as UpdateResourceFileResponse;
                this.ResponseCode = reponse.ResponseCode;
                this.ResponseMessage = reponse.ResponseMessage;
            }
            catch(Exception){
                return false;
            }
            return true;
        }
    }

    // Txn: UploadLogsRsp
    [DataContract]
    [Guid("8783BCF2-8024-4938-9D93-5E0E4090DB51")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class UploadLogsResponse : Response {
        
        internal bool UnPackJson(byte[] buffer){
            try{
                Tool tool = new Tool();
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(UploadLogsResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                UploadLogsResponse reponse = js.ReadObject(ms) as UploadLogsResponse;
                this.ResponseCode = reponse.ResponseCode;
                this.ResponseMessage = reponse.ResponseMessage;
            }
            catch(Exception){
                return false;
            }
            return true;
        }
    }

    // Txn: VasPushDataRsp
    [DataContract]
    [Guid("17BF80CC-BEFC-4D62-A332-E016D32DBBF8")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class VasPushDataResponse : Response {
        
        internal bool UnPackJson(byte[] buffer){
            try{
                Tool tool = new Tool();
                DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(VasPushDataResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                VasPushDataResponse reponse = js.ReadObject(ms) as VasPushDataResponse;
                this.ResponseCode = reponse.ResponseCode;
                this.ResponseMessage = reponse.ResponseMessage;
            }
            catch(Exception){
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Builds its frame by hand instead of through Tool.PackFrame. The frame is a text message with
    /// a single-byte checksum at the end.
    /// </summary>
    internal class GetUpdateFileInfoReq : Request {
        internal GetUpdateFileInfoReq() {
        }

        internal byte[] Pack(){   
            // The string starts with STX (U+0002), separates the two fields with FS (U+001C) and
            // ends with ETX (U+0003).
            string sRequest = "";
            sRequest += "\u0002";
            sRequest += ("I00");
            sRequest += "\u001C";
            sRequest += ("1.65");
            sRequest += "\u0003";
            // Substring(1) drops the leading STX, so the LRC covers the command, separator,
            // version and ETX but not STX. All these characters are ASCII, so UTF-8 gives one byte
            // each: 3 + 1 + 4 + 1 = 9 bytes.
            byte[] data = Encoding.GetEncoding("utf-8").GetBytes((sRequest.Substring(1, sRequest.Length - 1)));
            byte lrc = Common.CreateLrc(data);
            // Two extra bytes hold the STX at the front and the LRC at the end. With 9 data bytes,
            // buff is 11 bytes long.
            byte[] buff = new byte[data.Length + 2];
            // STX is written here as byte 2 because Substring removed it from data. The data then
            // goes to index 1 onward and the LRC to the last index.
            buff[0] = 2;
            Array.Copy(data, 0, buff, 1, data.Length);
            buff[data.Length + 1] = lrc;
            return buff;
        }
    }

    internal class GetUpdateFileInfoRsp : Response {
        internal string ProtocolName {
            get; set;
        }

        internal string MaxPackageSize {
            get; set;
        }

        internal GetUpdateFileInfoRsp() {
        }

        internal bool UnPack(byte[] buffer) {
            // ISO-8859-1 maps each byte to exactly one char, so string positions match byte
            // positions in the reply.
            string data = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            // Anything shorter than 5 characters cannot survive the trimming below, so the method
            // returns false before calling Substring.
            if (data.Length < 5)
                return false;
            // Removes the first 3 and the last 2 characters. For a 20-character reply,
            // Substring(3, 15) keeps indexes 3 through 17.
            data = data.Substring(3, data.Length - 5);
            // The fields are split on FS and passed through Common.FillStringArray with 7 before
            // indexes 2 to 5 are read. The array used below needs at least six entries, even when
            // the reply carries fewer fields.
            string[] fields = Common.FillStringArray(data.Split(new char[] { '\u001C' }), 7);
            // Field positions used here are 2 for the code, 3 for the message, 4 for the protocol
            // name and 5 for the maximum package size. Indexes 0, 1 and 6 are not read.
            ResponseCode = fields[2];
            ResponseMessage = fields[3];
            ProtocolName = fields[4];
            MaxPackageSize = fields[5];
            // Returns true whenever the length check passes, even if the extracted fields are
            // empty. Callers have to inspect ResponseCode themselves.
            return true;
        }
    }

    /// <summary>
    /// Holds only the SftpParameter and UploadStatus values. It declares no unpack method, and
    /// unlike the other two internal types its constructor is public.
    /// </summary>
    internal class UploadLogRsp : Response {
        internal string SftpParameter {
            get; set;
        }

        internal string UploadStatus {
            get; set;
        }

        public UploadLogRsp() {
        }
    }
}
