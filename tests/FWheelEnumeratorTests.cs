using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace FWLogBeta.Tests
{
    public class FWheelEnumeratorTests : StandInTest
    {
        [Fact]
        public void FindsTheJalnerioDevicesWithTheDriversSettings()
        {
            Assert.Equal(new[] { "CSLE (Porsche) VID_0EB7&PID_0E03 CSW_PORSCHE 900", "CSWV2 (Formula) VID_0EB7&PID_0001 CSW_FORMULA 1080",
                                 "CSUSB (Handbrake) VID_0EB7&PID_1A93 CSUSB_HB 450", "LOADCELL TESTER VID_0EB7&PID_183B LOADCELL_TESTER 450" },
                         m_Enumerator.WheelList.Select(fw => fw.WheelName + " " + fw.HardwareId + " " + fw.WheelModel + " " + fw.WheelRotation));
        }

        [Theory]
        [InlineData(FW_FILTER_USB_WHEELTYPE.PWC, FW_FILTER_USB_RIMTYPE.UNKNOWN, "PWC", FW_DEVICE_MODEL.PWC)]
        [InlineData(FW_FILTER_USB_WHEELTYPE.PWGT3RS, FW_FILTER_USB_RIMTYPE.UNKNOWN, "PWGT3RS", FW_DEVICE_MODEL.PWGT3RS)]
        [InlineData(FW_FILTER_USB_WHEELTYPE.PWC4, FW_FILTER_USB_RIMTYPE.UNKNOWN, "PWC4", FW_DEVICE_MODEL.UNINITIALIZED)]
        [InlineData(FW_FILTER_USB_WHEELTYPE.CSR, FW_FILTER_USB_RIMTYPE.UNKNOWN, "CSR", FW_DEVICE_MODEL.CSR)]
        [InlineData(FW_FILTER_USB_WHEELTYPE.CSRE, FW_FILTER_USB_RIMTYPE.CSRERBMW, "CSRE(BMW)", FW_DEVICE_MODEL.UNINITIALIZED)]
        [InlineData(FW_FILTER_USB_WHEELTYPE.CSRE, FW_FILTER_USB_RIMTYPE.CSWRFORM, "CSRE()", FW_DEVICE_MODEL.UNINITIALIZED)]
        [InlineData(FW_FILTER_USB_WHEELTYPE.CSL, FW_FILTER_USB_RIMTYPE.CSWCSL, "CSL (CSL RP1X)", FW_DEVICE_MODEL.CSW_CSL_RP1X)]
        [InlineData(FW_FILTER_USB_WHEELTYPE.CSW, FW_FILTER_USB_RIMTYPE.CSWRSTOCK, "CSW (Stock)", FW_DEVICE_MODEL.UNINITIALIZED)]
        [InlineData(FW_FILTER_USB_WHEELTYPE.CSWV2, FW_FILTER_USB_RIMTYPE.UNINITIALIZED, "CSWV2 (?)", FW_DEVICE_MODEL.CSW_NO_RIM)]
        [InlineData(FW_FILTER_USB_WHEELTYPE.CSLE, FW_FILTER_USB_RIMTYPE.CSREFORM, "CSLE (No Rim)", FW_DEVICE_MODEL.UNINITIALIZED)]
        [InlineData(FW_FILTER_USB_WHEELTYPE.UNKNOWN, FW_FILTER_USB_RIMTYPE.CSWRFORM, "UNKNOWN", FW_DEVICE_MODEL.UNINITIALIZED)]
        [InlineData(FW_FILTER_USB_WHEELTYPE.UNINITIALIZED, FW_FILTER_USB_RIMTYPE.CSWRFORM, "UNINITIALIZED", FW_DEVICE_MODEL.UNINITIALIZED)]
        public void NamesAndModelsFollowTheWheelAndRimTypes(FW_FILTER_USB_WHEELTYPE wheelType, FW_FILTER_USB_RIMTYPE rimType, string strName, FW_DEVICE_MODEL model)
        {
            DriverKey(CSLE).SetValue("WheelType", (int)wheelType);
            DriverKey(CSLE).SetValue("RimType", (int)rimType);

            Reenumerate();

            Assert.Equal(strName, Wheel(CSLE).WheelName);
            Assert.Equal(model, Wheel(CSLE).WheelModel);
        }

        [Fact]
        public void OnDeviceChangeAddsAndRemovesDevices()
        {
            const string PWC = "VID_0EB7&PID_0197";
            string strPwc = @"\\?\hid#vid_0eb7&pid_0197#7&5e6f7a8b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
            File.AppendAllText(DevicesFile, strPwc + Environment.NewLine);

            Win32.DEV_BROADCAST_DEVICEINTERFACE deviceInterface = new Win32.DEV_BROADCAST_DEVICEINTERFACE();
            deviceInterface.dbcc_size = Marshal.SizeOf(deviceInterface);
            deviceInterface.dbcc_devicetype = Win32.DBT_DEVTYP_DEVICEINTERFACE;
            deviceInterface.dbcc_name = strPwc;
            SendDeviceChange(Win32.DBT_DEVICEARRIVAL, deviceInterface);
            Assert.Equal(new[] { CSLE, CSWV2, HANDBRAKE, LOADCELL, PWC }, m_Enumerator.WheelList.Select(fw => fw.HardwareId));

            FWheel csle = Wheel(CSLE);
            Win32.DEV_BROADCAST_HANDLE deviceHandle = new Win32.DEV_BROADCAST_HANDLE();
            deviceHandle.dbch_size = Marshal.SizeOf(deviceHandle);
            deviceHandle.dbch_devicetype = Win32.DBT_DEVTYP_HANDLE;
            deviceHandle.dbch_handle = csle.DeviceHandle.DangerousGetHandle();
            SendDeviceChange(Win32.DBT_DEVICEQUERYREMOVE, deviceHandle);
            Assert.True(csle.DeviceHandle.IsClosed);

            SendDeviceChange(Win32.DBT_DEVICEREMOVECOMPLETE, deviceInterface);
            Assert.Equal(new[] { CSWV2, HANDBRAKE, LOADCELL }, m_Enumerator.WheelList.Select(fw => fw.HardwareId));
        }

        [Fact]
        public void CleanUpClosesAndRemovesEveryWheel()
        {
            FWheel[] wheels = m_Enumerator.WheelList.ToArray();

            m_Enumerator.CleanUp();

            Assert.Empty(m_Enumerator.WheelList);
            Assert.All(wheels, fw => Assert.True(fw.DeviceHandle.IsClosed));
        }

        [Fact]
        public void TheHandbrakeGetsNoWriteHandleSoItsCommandsSendNothing()
        {
            FWheel handbrake = Wheel(HANDBRAKE);

            handbrake.CustomFfbSendCommand(0xF8, 0x09, 0x01, 0x03, 0xFF, 0xFF, 0x01);

            Assert.False(handbrake.SendCommand(0x00, 0xF8, 0x09, 0x01, 0x03, 0xFF, 0xFF, 0x01));
            Assert.Empty(Reports(HANDBRAKE));
        }

        [Fact]
        public void ALoadCellTesterSendsCommandsButHasNoSettings()
        {
            FWheel loadCell = Wheel(LOADCELL);

            loadCell.CustomFfbSendCommand(0xF8, 0x09, 0x01, 0x03, 0xFF, 0xFF, 0x01);
            loadCell.SetWheelRotation(540);
            loadCell.UpdateFFBSettings(true, 80, 30, 20, 60, false);
            loadCell.ReloadRegistrySettings();

            Assert.Equal(new[] { "00 F8 09 01 03 FF FF 01" }, Reports(LOADCELL));
            Assert.Equal(450u, loadCell.WheelRotation);
            Assert.False(loadCell.CheckRimTypeChangeAndUpdate());
        }

        private void SendDeviceChange(int nEvent, object broadcast)
        {
            IntPtr pBroadcast = Marshal.AllocHGlobal(Marshal.SizeOf(broadcast));
            Marshal.StructureToPtr(broadcast, pBroadcast, false);
            m_Enumerator.OnDeviceChange(Message.Create(IntPtr.Zero, Win32.WM_DEVICECHANGE, new IntPtr(nEvent), pBroadcast));
            Marshal.FreeHGlobal(pBroadcast);
        }
    }
}
