using System;

namespace FWLogBeta
{
    /// <summary>
    /// The IOCTL codes of the FWFilterUsb driver's control device.
    /// </summary>
    public sealed class FWConstants
    {
        public const uint FILE_DEVICE_UNKNOWN = 0x00000022;
        public const uint METHOD_BUFFERED = 0;
        public const uint FILE_ANY_ACCESS = 0;

        public static readonly uint IOCTL_FW_FILTER_USB_REGISTRY_SETTINGS_RELOAD = FWUtil.CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static readonly uint IOCTL_FW_FILTER_USB_REGISTRY_HARDWARE_KEYNAME_GET = FWUtil.CTL_CODE(FILE_DEVICE_UNKNOWN, 0x801, METHOD_BUFFERED, FILE_ANY_ACCESS);
    }
}
