using System;
using System.Runtime.InteropServices;

namespace FWLogBeta
{
    /// <summary>
    /// The driver's answer to IOCTL_FW_FILTER_USB_REGISTRY_HARDWARE_KEYNAME_GET: the kernel registry
    /// path of the device's key, e.g. "\REGISTRY\MACHINE\SYSTEM\...", as an inline UTF-16 buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FW_FILTER_USB_IOCTLINFO_REGISTRY_HARDWARE_KEYNAME_GET
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Name;
    }
}
