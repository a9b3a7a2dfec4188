/*
 * Packs a CardAmount as twenty values separated by single spaces, in the same order
 * CardAmountUnpacker reads them; a null CardAmount gives "".
 */
using POSLinkAdmin.Util;

namespace POSLinkCommon.Util
{
    internal class CardAmountPacker
    {
        internal static string Pack(CardAmount request)
        {
            if (request == null)
                return "";

            // Nothing is trimmed, so an empty value leaves two adjacent spaces and later values
            // keep their index. A value that contains a space would shift every later one when
            // read back.
            return request.Visa + " "
                   + request.MasterCard + " "
                   + request.Amex + " "
                   + request.Diners + " "
                   + request.Discover + " "
                   + request.Jcb + " "
                   + request.EnRoute + " "
                   + request.VisaFleet + " "
                   + request.MasterCardFleet + " "
                   + request.FleetOne + " "
                   + request.Fleetwide + " "
                   + request.Fuelman + " "
                   + request.Gascard + " "
                   + request.Voyager + " "
                   + request.WrightExpress + " "
                   + request.Extended + " "
                   + request.Interac + " "
                   + request.Cup + " "
                   + request.Maestro + " "
                   + request.Sinclair;
        }
    }
}
