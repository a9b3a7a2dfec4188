using POSLinkCommon;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Parameters of APPLE PAY VAS.
    /// </summary>
    [DataContract]
    [Guid("D6220FE5-8F60-44B8-8D29-EE813A4030F0")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ApplePayVas
    {
        /// <summary>
        /// Each public property and its lowercase internal twin share one backing field, so setting
        /// either changes what gets serialized.
        /// </summary>
        private String _merchantId = null;
        private String _urlMode = null;
        private String _url = null;
        private String[] _keyFileMapping = null;

        /// <summary>
        /// Length from 1-100.
        /// </summary>
        public String MerchantId
        {
            // This member has no DataMember, so it is never serialized; the JSON takes the value
            // through merchantId instead.
            get { return this._merchantId; }
            set { this._merchantId = value; }
        }

        /// <summary>
        /// 內部使用去除空值欄位 Length from 1-100.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal String merchantId
        {
            // An empty string is returned as null because EmitDefaultValue = false drops only
            // null, so "" is left out rather than sent.
            get { return String.IsNullOrEmpty(this._merchantId) ? null : this._merchantId; }
            set { this._merchantId = value; }
        }

        /// <summary>
        /// Production/Sandbox.
        /// </summary>
        public Const.UrlMode UrlMode
        {
            // The enum is stored in its string form, so the JSON carries whatever
            // Common.ParseUrlModeToString produced.
            get { return Common.ParseStringToUrlMode(this._urlMode); }
            set { this._urlMode = Common.ParseUrlModeToString(value); }
        }

        /// <summary>
        /// 內部使用去除空值欄位 Production/Sandbox.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal String urlMode
        {
            get { return String.IsNullOrEmpty(this._urlMode) ? null : this._urlMode; }
            set { this._urlMode = value; }
        }

        /// <summary>
        /// Initial URL for requesting secure session. Length from 1-100.
        /// </summary>
        public String Url
        {
            get { return this._url; }
            set { this._url = value; }
        }

        /// <summary>
        /// 內部使用去除空值欄位 Initial URL for requesting secure session. Length from 1-100.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal String url
        {
            get { return String.IsNullOrEmpty(this._url) ? null : this._url; }
            set { this._url = value; }
        }

        /// <summary>
        /// Certificate file name and public key id mappings.
        /// </summary>
        public String[] KeyFileMapping
        {
            get { return this._keyFileMapping; }
            set { this._keyFileMapping = value; }
        }

        /// <summary>
        /// 內部使用去除空值欄位 Certificate file name and public key id mappings.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal String[] keyFileMapping
        {
            // Unlike the string members, an empty array is not turned into null and is still
            // written; only a null array is left out.
            get { return this._keyFileMapping; }
            set { this._keyFileMapping = value; }
        }
    }
}
