/*
 * Turns a GoogleSmartTapCapBitmap into four flag groups joined in a fixed order, for both
 * GoogleSmartTapPacker and GoogleSmartTapPushServicePacker. Each group collects its flags through
 * Common.ParseBoolToString with false as the second argument. It is then padded on the right with
 * '0' to eight characters. A null bitmap yields an empty string rather than padded zeros.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class GoogleSmartTapCapBitmapPacker
    {
        internal static string Pack(GoogleSmartTapCapBitmap googleSmartTapCapabilitiesBitmap)
        {
            if(googleSmartTapCapabilitiesBitmap == null)
            {
                return "";
            }
            // Group one has seven flags; with one character per flag, the loop below adds a single
            // zero to reach eight.
            string t1 = "";
        
            t1 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.StandAlone, false);
            t1 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.SemiIntegrated, false);
            t1 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.Unattended, false);
            t1 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.Online, false);
            t1 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.Offline, false);
            t1 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.Mmp, false);
            t1 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.ZlibSupport, false);

            if(t1.Length < 8)
            {
                // The loop runs 8 minus the length times, so it appends exactly the missing zeros.
                // A group of eight or more characters is left as is.
                for(int i = 8 - t1.Length; i > 0; i--)
                {
                    t1 += "0";
                }
            }

            // Group two has seven flags and is padded like group one.
            string t2 = "";

            t2 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.Printer, false);
            t2 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.PrinterGraphics, false);
            t2 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.Display, false);
            t2 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.Images, false);
            t2 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.Audio, false);
            t2 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.Animation, false);
            t2 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.Video, false);

            if(t2.Length < 8)
            {
                for(int i = 8 - t2.Length; i > 0; i--)
                {
                    t2 += "0";
                }
            }

            // Group three has four flags; with one character each, the loop appends four zeros.
            string t3 = "";

            t3 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.SupportPayment, false);
            t3 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.SupportDigitalReceipt, false);
            t3 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.SupportServiceIssuance, false);
            t3 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.SupportOtaPosData, false);

            if(t3.Length < 8)
            {
                for(int i = 8 - t3.Length; i > 0; i--)
                {
                    t3 += "0";
                }
            }

            // Group four has eight flags, so with one character each the padding check below adds
            // nothing.
            string t4 = "";

            t4 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.OnlinePin, false);
            t4 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.CdPin, false);
            t4 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.Signature, false);
            t4 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.NoCvm, false);
            t4 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.DeviceGeneratedCode, false);
            t4 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.SpGeneratedCode, false);
            t4 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.IdCapture, false);
            t4 += Common.ParseBoolToString(googleSmartTapCapabilitiesBitmap.BioMetric, false);

            if(t4.Length < 8)
            {
                for(int i = 8 - t4.Length; i > 0; i--)
                {
                    t4 += "0";
                }
            }

            // The groups are joined without separators; with one character per flag the result is
            // 32 characters. Adding a flag to a full group shifts every later group.
            return t1 + t2 + t3 + t4;
        }
    }
}
