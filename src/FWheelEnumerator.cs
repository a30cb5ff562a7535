using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace FWLogBeta
{
    public class FWheelEnumerator
    {
        protected List<FWheel> m_FWheelList;
        protected IntPtr m_frmMainHandle;
        protected IntPtr m_hDeviceInterface;

        public FWheelEnumerator(IntPtr hFrmMainHandle)
        {
            m_FWheelList = new List<FWheel>();                    // Create the wheel list
            m_hDeviceInterface = IntPtr.Zero;                     // Clear the device interface handle
            m_frmMainHandle = hFrmMainHandle;

            FindAttachedDevice();                                 // Find attached devices and load them into the list
            
        }

        // Gets the current list of found devices
        public List<FWheel> WheelList { get { return m_FWheelList; } }

        // Gets wheel at index in device list
        public FWheel GetWheelAt(int index)
        {
            return m_FWheelList[index];            
        }

        // Gets any message that is sent to the program whenever a device is pluggged or unplugged to the compuer
        public void OnDeviceChange(Message msg)
        {
            // Declare local variables            
            Win32.DEV_BROADCAST_HDR deviceHdr = new Win32.DEV_BROADCAST_HDR();
            string strSymbolicLinkName = string.Empty;
            int devType = 0;
            
            // Store the type of device that broadcasted the message and 
            // the length of the extra data following the DEV_BROADCAST_HDR structure
            if (IntPtr.Zero != msg.LParam)
            {
                deviceHdr = (Win32.DEV_BROADCAST_HDR)Marshal.PtrToStructure(msg.LParam, typeof(Win32.DEV_BROADCAST_HDR));
                devType = deviceHdr.dbch_devicetype;
            }

            // Process the message based on the type of device that caused the message
            switch (msg.WParam.ToInt32())
            {
                case Win32.DBT_DEVICEQUERYREMOVE: //A device was unplugged, unregister it though the system first
                    {
                        // Verify that this is a device interface
                        if (Win32.DBT_DEVTYP_HANDLE != devType)
                        {
                            return;
                        }

                        // Extract the handle to the device.
                        Win32.DEV_BROADCAST_HANDLE deviceHandle = (Win32.DEV_BROADCAST_HANDLE)Marshal.PtrToStructure(msg.LParam, typeof(Win32.DEV_BROADCAST_HANDLE));
                        IntPtr hDevice = deviceHandle.dbch_handle;

                        // Find the associated unplugged device
                        foreach (FWheel fw in m_FWheelList)
                        {
                            if (hDevice == fw.DeviceHandle.DangerousGetHandle())
                            {
                                UnregisterDevice(fw.SymbolicLinkName);            // Remove The Device                                
                                break;
                            }
                        }
                    }
                    break;

                case Win32.DBT_DEVICEARRIVAL: //A device was plugged in, register it to the system first                    
                    strSymbolicLinkName = FWHid.GetAttachedDeviceName(msg);           // Get Infos                    
                    RegisterDevice(strSymbolicLinkName);                              // Register the device
                    break;

                case Win32.DBT_DEVICEREMOVECOMPLETE: //A device was unplugged
                    {
                        if (Win32.DBT_DEVTYP_DEVICEINTERFACE == devType)
                        {
                            strSymbolicLinkName = FWHid.GetAttachedDeviceName(msg);
                            UnregisterDevice(strSymbolicLinkName);
                        }
                    }
                    break;

                case Win32.DBT_DEVTYP_VOLUME:                                       //Not used (we're notified of all events on the device)
                case Win32.DBT_DEVTYP_OEM:                                          //Not used (we're notified of all events on the device)                
                default:
                    break;
            }
        }

        public void FindAttachedDevice()
        {
            int memberIndex = 0;
            bool bHasFoundDevices = false;

            // Get the required interface class from the HID driver
            System.Guid interfaceGuid = System.Guid.Empty;
            Win32.HidD_GetHidGuid(ref interfaceGuid);            

            // Subscribe for new device interface messages
            FWHid.SubscribeDeviceInterface(m_frmMainHandle, interfaceGuid, out m_hDeviceInterface);

            // Get the attached devices
            string[] results = new string[128];
            bHasFoundDevices = FWHid.FindDeviceFromGuid(interfaceGuid, ref results);
            if (!bHasFoundDevices)
            {
                return;
            }
            
            int nCount = results.Count(x => x != null);
            for (memberIndex = 0; memberIndex < nCount; memberIndex++)
            {
                RegisterDevice(results[memberIndex]);
            }
            
        }
        
        private void UnregisterDevice(string SymbolicLinkName)
        {
            int index = 0;

            //Remove device from list
            foreach (FWheel fw in m_FWheelList)
            {
                // Find the correct device
                if (String.Compare(SymbolicLinkName, fw.SymbolicLinkName, true) == 0)
                {
                    fw.DeviceHandle.Close();                        // Close the File Handle 
                    fw.DeviceHandle.Dispose();                      // Dispose the object
                    fw.FileStreamDeviceData.Close();
                    fw.FileStreamDeviceData.Dispose();

                    fw.WheelClose();                                // Do wheel closing stuff

                    // Unregister it from the device notifications
                    FWHid.UnsubscribeDeviceHandle(fw.DeviceNotificationHandle);
                    fw.DeviceNotificationHandle = IntPtr.Zero;

                    m_FWheelList.RemoveAt(index);                   // Remove it from list
                    return;
                }

                index++;
            }
        }

        private void PrintWheelInfo()
        {
            Thread.Sleep(50);            
            int nIndex = 0;
            foreach (FWheel fw in m_FWheelList)
            {
                nIndex++;
            }
        }

        private void RegisterDevice(string strSymbolicLinkName)
        {
            FWHid fw_hid = new FWHid();
            FWheel fdev = new FWheel();
            FW_FILTER_USB_WHEELTYPE fwType = FW_FILTER_USB_WHEELTYPE.UNINITIALIZED;
            string strHardwareID = string.Empty;
            bool bSuccess = false;

            // Get the wheel info
            if (!IsJalnerioWheel(strSymbolicLinkName, ref strHardwareID, ref fwType))
            {
                return;
            }

            // Open the device with overlapped I/O
            SafeFileHandle sfileHandle = Win32.CreateFile(strSymbolicLinkName, Win32.GENERIC_READ, Win32.FILE_SHARE_WRITE | Win32.FILE_SHARE_READ, IntPtr.Zero, Win32.OPEN_EXISTING, Win32.FILE_FLAG_OVERLAPPED, 0);
            
            if (sfileHandle.IsInvalid)
            {
                sfileHandle.Close();
                return;                
            }

            // Must register it for notifications once as wheels could be unplugged at any time
            // Messages will be obtained at 'frmMain'
            IntPtr devNotificationHandle = IntPtr.Zero;
            FWHid.SubscribeDeviceHandle(m_frmMainHandle, sfileHandle, out devNotificationHandle);
            fdev.DeviceNotificationHandle = devNotificationHandle;
            
            // Get the Device Information 
            fw_hid.DeviceAttributes.Size = Marshal.SizeOf(fw_hid.DeviceAttributes);
            bSuccess = Win32.HidD_GetAttributes(sfileHandle, ref fw_hid.DeviceAttributes);

            if (!bSuccess)
            {
                FWHid.UnsubscribeDeviceHandle(devNotificationHandle);
                sfileHandle.Close();
                return;
            }
            
            fw_hid.Capabilities = fw_hid.GetDeviceCapabilities(sfileHandle);
                                                                 
            if (fw_hid.Capabilities.InputReportByteLength > 0)
            {
                fdev.FileStreamDeviceData = new FileStream(sfileHandle, FileAccess.Read, fw_hid.Capabilities.InputReportByteLength, true);
            }
            
            fdev.DeviceHandle = sfileHandle;                                    // File Handle
            fdev.HardwareId = strHardwareID;                                    // USB Hardware ID number
            fdev.SymbolicLinkName = strSymbolicLinkName;                        // The USB Symbolic Link name
            fdev.WheelType = fwType;                                            // The wheel type
            fdev.Capabilities = fw_hid.Capabilities;                            // The Device Capabilities
            fdev.DeviceAttributes = fw_hid.DeviceAttributes;                    // The Device Attributes
            fdev.ButtonCaps = fw_hid.ButtonCaps;                                // The Button Capabilities
            fdev.ValueCaps = fw_hid.ValueCaps;                                  // The Button usage values
            fdev.usageLength = fw_hid.usageLength;                              // The length of the usage values

            if (String.Compare(strHardwareID, "VID_0EB7&PID_1A93") == 0)        // CSUSB (Handbrake)
            {
                fdev.WheelModel = FW_DEVICE_MODEL.CSUSB_HB;                                 
                fdev.WheelName = "CSUSB (Handbrake)";
            }

            else if (String.Compare(strHardwareID, "VID_0EB7&PID_1A92") == 0)   // CSUSB (Shifter)
            {
                fdev.WheelModel = FW_DEVICE_MODEL.CSUHB_GS;
                fdev.WheelName = "CSUSB (Shifter)";
            }

            else if (String.Compare(strHardwareID, "VID_0EB7&PID_1839") == 0)   // CSP
            {
                fdev.WheelModel = FW_DEVICE_MODEL.CSP;
                fdev.WheelName = "CSP";
            }

            else if (String.Compare(strHardwareID, "VID_0EB7&PID_183B") == 0)   // LOADCELL_TESTER
            { 
                fdev.WheelModel = FW_DEVICE_MODEL.LOADCELL_TESTER;                                 
                fdev.WheelName = "LOADCELL TESTER";
                fdev.InitWheel();                                               // Initialize Wheel Stuff
            }

            else if (String.Compare(strHardwareID, "VID_0EB7&PID_26AF") == 0)   // LOADCELL_TESTER
            {
                fdev.WheelModel = FW_DEVICE_MODEL.LOADCELL_TESTER;
                fdev.WheelName = "LOADCELL TESTER";
                fdev.InitWheel();                                               // Initialize Wheel Stuff
            }

            else                                   
            {
                fdev.InitWheel();                                               // Initialize Wheel Stuff
            }

            m_FWheelList.Add(fdev);                                         // Add it to the list
        }
                

        public void CleanUp()
        {            
            try
            {                
                int nCount = m_FWheelList.Count;

                for (int i = 0; i < nCount; i++)
                {
                    UnregisterDevice(m_FWheelList[0].SymbolicLinkName);     // Remove list of wheels
                }

                m_FWheelList.Clear();

                FWHid.UnsubscribeDeviceInterface(ref m_hDeviceInterface);   // Remove device interface messages from main windows;
                m_hDeviceInterface = IntPtr.Zero;
            }

            catch (Exception) { }            
        }

        private bool IsJalnerioWheel(string strSymbolicLinkName, ref string strHardwareID, ref FW_FILTER_USB_WHEELTYPE FwType)
        {
            bool bRetVal = false;

            if (strSymbolicLinkName.ToUpper().Contains("VID_0EB7&PID_038E"))
            {
                FwType = FW_FILTER_USB_WHEELTYPE.CSW;
                strHardwareID = "VID_0EB7&PID_038E";
                bRetVal = true;
            }

            else if (strSymbolicLinkName.ToUpper().Contains("VID_0EB7&PID_0001"))
            {
                FwType = FW_FILTER_USB_WHEELTYPE.CSWV2;
                strHardwareID = "VID_0EB7&PID_0001";
                bRetVal = true;
            }

            else if (strSymbolicLinkName.ToUpper().Contains("VID_0EB7&PID_0002"))
            {
                FwType = FW_FILTER_USB_WHEELTYPE.CSL;
                strHardwareID = "VID_0EB7&PID_0002";
                bRetVal = true;
            }

            else if (strSymbolicLinkName.ToUpper().Contains("VID_0EB7&PID_0E03"))
            {
                FwType = FW_FILTER_USB_WHEELTYPE.CSLE;
                strHardwareID = "VID_0EB7&PID_0E03";
                bRetVal = true;
            }

            else if (strSymbolicLinkName.ToUpper().Contains("VID_0EB7&PID_0011"))
            {
                FwType = FW_FILTER_USB_WHEELTYPE.CSR;
                strHardwareID = "VID_0EB7&PID_0011";
                bRetVal = true;
            }

            else if (strSymbolicLinkName.ToUpper().Contains("VID_0EB7&PID_0197"))
            {
                FwType = FW_FILTER_USB_WHEELTYPE.PWC;
                strHardwareID = "VID_0EB7&PID_0197";
                bRetVal = true;
            }

            // CSUSB (Handbrake) - 'Beta' Boards
            else if (strSymbolicLinkName.ToUpper().Contains("VID_0EB7&PID_1A93"))
            {
                FwType = FW_FILTER_USB_WHEELTYPE.UNINITIALIZED ;
                strHardwareID = "VID_0EB7&PID_1A93";
                bRetVal = true;
            }

            // CSUSB (Shifter) - 'Beta' Boards
            else if (strSymbolicLinkName.ToUpper().Contains("VID_0EB7&PID_1A92"))
            {
                FwType = FW_FILTER_USB_WHEELTYPE.UNINITIALIZED;
                strHardwareID = "VID_0EB7&PID_1A92";
                bRetVal = true;
            }

            // CSP
            else if (strSymbolicLinkName.ToUpper().Contains("VID_0EB7&PID_1839"))
            {
                FwType = FW_FILTER_USB_WHEELTYPE.UNINITIALIZED;
                strHardwareID = "VID_0EB7&PID_1839";
                bRetVal = true;
            }

            // Testers
            else if (strSymbolicLinkName.ToUpper().Contains("VID_0EB7&PID_183B"))
            {
                FwType = FW_FILTER_USB_WHEELTYPE.UNINITIALIZED;
                strHardwareID = "VID_0EB7&PID_183B";
                bRetVal = true;
            }

            else if (strSymbolicLinkName.ToUpper().Contains("VID_0EB7&PID_26AF"))
            {
                FwType = FW_FILTER_USB_WHEELTYPE.UNINITIALIZED;
                strHardwareID = "VID_0EB7&PID_26AF";
                bRetVal = true;
            }

            else
            {
                bRetVal = false;
            }                            

            return bRetVal;
        }
    }
}
