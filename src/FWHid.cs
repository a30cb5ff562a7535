using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace FWLogBeta
{
    /// <summary>
    /// A HID device's attributes and capabilities, and the device enumeration and device-change
    /// notifications of the HID interface class.
    /// </summary>
    public class FWHid
    {
        public Win32.HIDD_ATTRIBUTES DeviceAttributes;
        public Win32.HIDP_CAPS Capabilities;
        public Win32.HIDP_BUTTON_CAPS[] ButtonCaps;
        public Win32.HIDP_VALUE_CAPS[] ValueCaps;
        public int usageLength;

        // Reads the device's preparsed data and returns its capabilities; the input button and value
        // capabilities and the usage length are kept in this object.
        public Win32.HIDP_CAPS GetDeviceCapabilities(SafeFileHandle hidHandle)
        {
            IntPtr preparsedData = IntPtr.Zero;
            Win32.HIDP_CAPS capabilities = new Win32.HIDP_CAPS();

            if (Win32.HidD_GetPreparsedData(hidHandle, ref preparsedData))
            {
                Win32.HidP_GetCaps(preparsedData, ref capabilities);

                ushort nButtonCaps = capabilities.NumberInputButtonCaps;
                ButtonCaps = new Win32.HIDP_BUTTON_CAPS[nButtonCaps];
                Win32.HidP_GetButtonCaps(Win32.HidP_Input, ButtonCaps, ref nButtonCaps, preparsedData);

                ushort nValueCaps = capabilities.NumberInputValueCaps;
                ValueCaps = new Win32.HIDP_VALUE_CAPS[nValueCaps];
                Win32.HidP_GetValueCaps(Win32.HidP_Input, ValueCaps, ref nValueCaps, preparsedData);

                usageLength = Win32.HidP_MaxUsageListLength(Win32.HidP_Input, 0, preparsedData);

                Win32.HidD_FreePreparsedData(preparsedData);
            }

            return capabilities;
        }

        // Gets the device paths of the present interfaces of the class, in order
        public static bool FindDeviceFromGuid(Guid interfaceGuid, ref string[] results)
        {
            bool bDeviceFound = false;
            int memberIndex = 0;
            int bufferSize = 0;

            IntPtr deviceInfoSet = Win32.SetupDiGetClassDevs(ref interfaceGuid, IntPtr.Zero, IntPtr.Zero, Win32.DIGCF_PRESENT | Win32.DIGCF_DEVICEINTERFACE);

            Win32.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new Win32.SP_DEVICE_INTERFACE_DATA();
            deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);

            while (memberIndex < results.Length && Win32.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref interfaceGuid, memberIndex, ref deviceInterfaceData))
            {
                // The first call only asks for the size of SP_DEVICE_INTERFACE_DETAIL_DATA
                Win32.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref deviceInterfaceData, IntPtr.Zero, 0, ref bufferSize, IntPtr.Zero);

                IntPtr pDetailData = Marshal.AllocHGlobal(bufferSize);
                Marshal.WriteInt32(pDetailData, (IntPtr.Size == 8) ? 8 : 4 + Marshal.SystemDefaultCharSize);

                if (Win32.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref deviceInterfaceData, pDetailData, bufferSize, ref bufferSize, IntPtr.Zero))
                {
                    results[memberIndex] = Marshal.PtrToStringAuto(IntPtr.Add(pDetailData, 4));
                    bDeviceFound = true;
                }

                Marshal.FreeHGlobal(pDetailData);
                memberIndex++;
            }

            Win32.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            return bDeviceFound;
        }

        // Registers the window for the arrival and removal of the interfaces of the class
        public static void SubscribeDeviceInterface(IntPtr hwnd, Guid interfaceGuid, out IntPtr hDeviceInterface)
        {
            Win32.DEV_BROADCAST_DEVICEINTERFACE devBroadcastInterface = new Win32.DEV_BROADCAST_DEVICEINTERFACE();
            devBroadcastInterface.dbcc_size = Marshal.SizeOf(devBroadcastInterface);
            devBroadcastInterface.dbcc_devicetype = Win32.DBT_DEVTYP_DEVICEINTERFACE;
            devBroadcastInterface.dbcc_classguid = interfaceGuid;

            hDeviceInterface = RegisterNotification(hwnd, devBroadcastInterface, devBroadcastInterface.dbcc_size);
        }

        // Registers the window for the events of one opened device
        public static void SubscribeDeviceHandle(IntPtr hwnd, SafeFileHandle hDevice, out IntPtr hDeviceNotification)
        {
            Win32.DEV_BROADCAST_HANDLE devBroadcastHandle = new Win32.DEV_BROADCAST_HANDLE();
            devBroadcastHandle.dbch_size = Marshal.SizeOf(devBroadcastHandle);
            devBroadcastHandle.dbch_devicetype = Win32.DBT_DEVTYP_HANDLE;
            devBroadcastHandle.dbch_handle = hDevice.DangerousGetHandle();

            hDeviceNotification = RegisterNotification(hwnd, devBroadcastHandle, devBroadcastHandle.dbch_size);
        }

        public static void UnsubscribeDeviceHandle(IntPtr hDeviceNotification)
        {
            Win32.UnregisterDeviceNotification(hDeviceNotification);
        }

        public static void UnsubscribeDeviceInterface(ref IntPtr hDeviceInterface)
        {
            Win32.UnregisterDeviceNotification(hDeviceInterface);
            hDeviceInterface = IntPtr.Zero;
        }

        // Gets the device path of the DEV_BROADCAST_DEVICEINTERFACE that came with a WM_DEVICECHANGE
        public static string GetAttachedDeviceName(Message m)
        {
            int nNameOffset = Marshal.OffsetOf(typeof(Win32.DEV_BROADCAST_DEVICEINTERFACE), "dbcc_name").ToInt32();
            return Marshal.PtrToStringUni(IntPtr.Add(m.LParam, nNameOffset));
        }

        private static IntPtr RegisterNotification(IntPtr hwnd, object notificationFilter, int nFilterSize)
        {
            IntPtr pFilter = Marshal.AllocHGlobal(nFilterSize);
            Marshal.StructureToPtr(notificationFilter, pFilter, false);

            IntPtr hNotification = Win32.RegisterDeviceNotification(hwnd, pFilter, Win32.DEVICE_NOTIFY_WINDOW_HANDLE);

            Marshal.FreeHGlobal(pFilter);
            return hNotification;
        }
    }
}
