/*
 * Reads a hardware configuration bitmap, with one character per flag, into a
 * HardwareConfigurationBitmap.
 */
using POSLinkAdmin.Util;

namespace POSLinkCommon.Util
{
	internal class HardwareConfigurationBitmapUnpacker
	{
		internal static HardwareConfigurationBitmap Unpack(string message)
		{
			// Any length other than exactly 16 characters gives null, and a null message throws.
			if (message.Length != 16)
				return null;

			HardwareConfigurationBitmap hardwareConfig = new HardwareConfigurationBitmap();
			// pos advances by one after each read, so only characters 0 to 7 are used, each passed
			// with false to Common.ParseStringToBool.
			int pos = 0;

			hardwareConfig.Magstripe = Common.ParseStringToBool(message.Substring(pos++, 1), false);
			hardwareConfig.EmvChip = Common.ParseStringToBool(message.Substring(pos++, 1), false);
			hardwareConfig.EmvContactless = Common.ParseStringToBool(message.Substring(pos++, 1), false);

			hardwareConfig.CameraFront = Common.ParseStringToBool(message.Substring(pos++, 1), false);
			hardwareConfig.LaserScanner = Common.ParseStringToBool(message.Substring(pos++, 1), false);
			hardwareConfig.CameraRear = Common.ParseStringToBool(message.Substring(pos++, 1), false);

			hardwareConfig.Printer = Common.ParseStringToBool(message.Substring(pos++, 1), false);
			hardwareConfig.Touchscreen = Common.ParseStringToBool(message.Substring(pos++, 1), false);

			return hardwareConfig;
		}
	}
}
