/*
 * Splits a GS-separated list of peripheral device records, each holding US-separated model name,
 * app name, app version, OS version and serial number in that order.
 */
using POSLinkAdmin.Util;

namespace POSLinkCommon.Util
{
	internal class PeripheralDeviceInformationUnpacker
	{
        internal static PeripheralDeviceInformation[] UnpackArray(string strMessage)
        {
            // Null or empty input gives an empty array; this method never returns null.
            if (string.IsNullOrEmpty(strMessage))
                return new PeripheralDeviceInformation[0];

            var lst = new System.Collections.Generic.List<PeripheralDeviceInformation>();

            // Every GS segment becomes a record, so a trailing GS adds one record built from an
            // empty string.
            var strPeripheralDeviceInformations = strMessage.Split('\u001D');
            foreach (var item in strPeripheralDeviceInformations)
            {
                PeripheralDeviceInformation peripherialDeviceInformation = Unpack(item);
                lst.Add(peripherialDeviceInformation);
            }
            if (lst.Count <= 0)
                return new PeripheralDeviceInformation[0];
            return lst.ToArray();
        }

        /// <summary>
        /// Fields missing from a short record are whatever Common.FillStringArray supplies for five
        /// entries.
        /// </summary>
        internal static PeripheralDeviceInformation Unpack(string strMessage)
		{
			PeripheralDeviceInformation deviceInformation = new PeripheralDeviceInformation();
            var response = Common.FillStringArray(strMessage.Split('\u001F'), 5);

			deviceInformation.ModelName = response[0];
			deviceInformation.AppName = response[1];
			deviceInformation.AppVersion = response[2];
			deviceInformation.OsVersion = response[3];
			deviceInformation.SerialNumber = response[4];

			return deviceInformation;
		}
	}
}
