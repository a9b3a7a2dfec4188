/*
 * Parses a US-separated list of KEY=VALUE pairs into the CardHolder, AppName, AppVersion, WifiMac
 * and multi-merchant fields. Unpack only assigns fields whose keys appear, so a value set by an
 * earlier call or setter stays when its key is missing.
 */
using POSLinkAdmin.Util;
using System;

namespace POSLinkCommon.Util
{
	internal class AdditionalInfoRspSplitForAdmin
	{
        /// <summary>
        /// Format: KEY=VALUE
        /// {
        ///     MM_ID=xxxxx,
        ///     MM_NAME=xxxxx
        /// }
        /// </summary>
        MultiMerchant _multiMerchant;
        internal MultiMerchant MultiMerchant
        {
            get { return _multiMerchant; }
            set { _multiMerchant = value; }
        }
       
        string _cardHolder;
        internal string CardHolder
        {
            get { return _cardHolder; }
            set { _cardHolder = value; }
        }
        string _appName;
        internal string AppName
        {
            get { return _appName; }
            set { _appName = value; }
        }
        string _appVersion;
        internal string AppVersion
        {
            get { return _appVersion; }
            set { _appVersion = value; }
        }
        string _wifiMac;
        internal string WifiMac
        {
            get { return _wifiMac; }
            set { _wifiMac = value; }
        }


        /// <summary>
        /// MultiMerchant starts non-null so MM_ID and MM_NAME can be stored directly. Setting the
        /// property to null before Unpack makes those keys throw.
        /// </summary>
        internal AdditionalInfoRspSplitForAdmin()
        {
            _multiMerchant = new MultiMerchant();
        }

        /// <summary>
        /// A null response throws on Split.
        /// </summary>
        internal void Unpack(string response)
        {
            string[] responses = response.Split('\u001F');
            for (int i = 0; i < responses.Length; ++i)
            {
                int pos = responses[i].IndexOf("=");
                // A pair is kept only when both the key and the value are non-empty. "APPNAME="
                // and "=x" are skipped, as is an entry with no '='.
                if ((pos > 0) && (pos < responses[i].Length - 1))
                {
                    string key = responses[i].Substring(0, pos);
                    // The entry is split at the first '=', so "MM_NAME=a=b" stores "a=b".
                    string value = responses[i].Substring(pos + 1, responses[i].Length - pos - 1);
                    // Keys match case-sensitively, unknown keys are ignored, and a repeated key
                    // keeps its last value.
                    switch (key)
                    {
                        case "CARDHOLDER":
                            _cardHolder = value;
                            break;
                        case "APPNAME":
                            _appName = value;
                            break;
                        case "APPVERSION":
                            _appVersion = value;
                            break;
                        case "WIFIMAC":
                            _wifiMac = value;
                            break;
                        case "MM_ID":
                            _multiMerchant.MultiMerchantId = value;
                            break;
                        case "MM_NAME":
                            _multiMerchant.MultiMerchantName = value;
                            break;
                        default: break;
                    }
                }

            }
        }

    }
}
