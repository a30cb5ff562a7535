/*
 * Represents one attached wheel device: it opens a write handle on the device path, loads the
 * wheel's settings from a per-device registry key under HKEY_LOCAL_MACHINE, and sends 8-byte
 * output reports to the device. InitWheel must run after SymbolicLinkName is set, because every
 * report goes through the handle it opens. Requests to the filter driver's control device are
 * placed between CDOAcquire and CDORelease, which are themselves reports on that handle. The
 * registry key name is stored in m_RegistryHardwareKeyName, and every registry method returns
 * early while it is empty. The test routines sleep between reports and so block the calling
 * thread.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Windows.Forms;

using Microsoft.Win32;


namespace FWLogBeta
{
    public class FWheel : FWHid
    {

        /// <summary>
        /// Only stored and exposed through DeviceHandle; no method here reads it.
        /// </summary>
        protected SafeFileHandle        m_DeviceHandle;
        /// <summary>
        /// Opened by InitWheel and closed by WheelClose. SendCommand returns false while it is
        /// null, and this includes the acquire and release reports that bracket driver requests.
        /// </summary>
        protected SafeFileHandle        m_DeviceHandleWrite;

        protected FileStream            m_fileStreamDeviceData;
        protected IntPtr                m_hDeviceNotification;
        /// <summary>
        /// Device path given to CreateFile in InitWheel, so it must be set before that call.
        /// </summary>
        protected string                m_strSymbolicLinkName;
        protected string                m_strHardwareId;

        /// <summary>
        /// Wheel type, rim type and rotation are cached copies of registry values. They keep their
        /// constructor defaults until RetrieveSettingsFromRegistry or ReloadRegistrySettings reads
        /// the key.
        /// </summary>
        protected FW_FILTER_USB_WHEELTYPE   m_iWheelType;
        protected FW_FILTER_USB_RIMTYPE     m_iRimType;
        protected FW_DEVICE_MODEL       m_iWheelModel;
        protected uint                  m_nWheelRotation;

        /// <summary>
        /// Key path relative to HKEY_LOCAL_MACHINE, taken from the driver's kernel path with its
        /// prefix removed. An empty string means no key is known.
        /// </summary>
        protected string                m_RegistryHardwareKeyName;
        protected string                m_WheelName;



        public FWheel()
        {
            m_strSymbolicLinkName = string.Empty;
            m_strHardwareId = string.Empty;

            m_iWheelType = FW_FILTER_USB_WHEELTYPE.UNINITIALIZED;
            m_iWheelModel = FW_DEVICE_MODEL.UNINITIALIZED;
            m_RegistryHardwareKeyName = "";
            m_WheelName = "";

            m_iRimType = FW_FILTER_USB_RIMTYPE.UNINITIALIZED;
            // The rotation default of 450 stays in force whenever the registry is never read, for
            // example for LOADCELL_TESTER or when the driver lookup fails.
            m_nWheelRotation = 450;
        }

        /// <summary>
        /// The order matters. The write handle must exist before GetHardwareKeyName, because that
        /// method sends the acquire report through it. The key name must be known before
        /// RetrieveSettingsFromRegistry, which does nothing while the name is empty. The boolean
        /// from GetHardwareKeyName is ignored, so a failed lookup leaves every setting at its
        /// default.
        /// </summary>
        public void InitWheel()
        {
            System.Threading.Thread.Sleep(20);

            m_DeviceHandleWrite = Win32.CreateFile(m_strSymbolicLinkName, Win32.GENERIC_WRITE | Win32.GENERIC_READ, Win32.FILE_SHARE_READ | Win32.FILE_SHARE_WRITE,
                                                    IntPtr.Zero, Win32.OPEN_EXISTING, Win32.FILE_ATTRIBUTE_NORMAL, 0);

            // For LOADCELL_TESTER the registry is skipped, so the key name stays empty and every
            // registry-based method on this object does nothing.
            if (m_iWheelModel != FW_DEVICE_MODEL.LOADCELL_TESTER)
            {
                GetHardwareKeyName();
                RetrieveSettingsFromRegistry();
            }
        }

        public void WheelClose()
        {

            // Setting the field to null after closing makes later SendCommand calls return false
            // rather than use a closed handle. It also makes a second WheelClose call harmless.
            if (m_DeviceHandleWrite != null)
            {
                m_DeviceHandleWrite.Close();
                m_DeviceHandleWrite = null;
            }

        }

        /// <summary>
        /// Re-reads only WheelRotation; rim type, wheel type, name and model keep their cached
        /// values. A missing value reads as null, and Convert.ToUInt32 turns null into 0.
        /// </summary>
        public void ReloadRegistrySettings()
        {
            if (m_RegistryHardwareKeyName == "")
                 return;

            RegistryKey iRegistryKey = Registry.LocalMachine.OpenSubKey(m_RegistryHardwareKeyName);

            m_nWheelRotation = Convert.ToUInt32(iRegistryKey.GetValue("WheelRotation"));
            iRegistryKey.Close();
        }

        private void RetrieveSettingsFromRegistry()
        {
            if (m_RegistryHardwareKeyName == "")
                return;

            RegistryKey iRegistryKey = Registry.LocalMachine.OpenSubKey(m_RegistryHardwareKeyName);

            // These casts unbox the registry objects directly, so each value must come back boxed
            // as the enum's underlying type. A REG_DWORD reads back as int. A missing value is
            // null, and unboxing null throws; CheckRimTypeChange relies on its catch for that
            // case.
            m_iRimType = (FW_FILTER_USB_RIMTYPE)iRegistryKey.GetValue("RimType");
            m_iWheelType = (FW_FILTER_USB_WHEELTYPE)iRegistryKey.GetValue("WheelType");
            m_nWheelRotation = Convert.ToUInt32(iRegistryKey.GetValue("WheelRotation"));
            iRegistryKey.Close();

            string sWheelRim = "";

            // Only some branches assign m_iWheelModel: PWC, PWGT3RS, CSR, UNINITIALIZED and
            // certain rims in the CSW group. PWC4, PWTS, PWGT2, PWGT3RSV2, CSRE, UNKNOWN and any
            // unlisted type keep whatever model the field already held.
            switch (m_iWheelType)
            {
                case FW_FILTER_USB_WHEELTYPE.PWC:
                    m_WheelName = "PWC";
                    m_iWheelModel = FW_DEVICE_MODEL.PWC;
                    break;
                case FW_FILTER_USB_WHEELTYPE.PWGT3RS:
                    m_WheelName = "PWGT3RS";
                    m_iWheelModel = FW_DEVICE_MODEL.PWGT3RS;
                    break;
                case FW_FILTER_USB_WHEELTYPE.PWC4:
                    m_WheelName = "PWC4";
                    break;
                case FW_FILTER_USB_WHEELTYPE.PWTS:
                    m_WheelName = "PWTS";
                    break;
                case FW_FILTER_USB_WHEELTYPE.PWGT2:
                    m_WheelName = "PWGT2";
                    break;
                case FW_FILTER_USB_WHEELTYPE.PWGT3RSV2:
                    m_WheelName = "PWGT3RSV2";
                    break;



                // When the rim is not one of the three CSRE rims, sWheelRim stays empty and the
                // name becomes "CSRE()".
                case FW_FILTER_USB_WHEELTYPE.CSRE:
                    {
                        switch (m_iRimType)
                        {
                            case FW_FILTER_USB_RIMTYPE.CSREFORM:
                                sWheelRim = "Formula";
                                break;
                            case FW_FILTER_USB_RIMTYPE.CSRERBMW:
                                sWheelRim = "BMW";
                                break;
                            case FW_FILTER_USB_RIMTYPE.CSRESTOCK:
                                sWheelRim = "Stock";
                                break;
                            default:
                                break;
                        }

                        m_WheelName = "CSRE(" + sWheelRim + ")";
                    }
                    break;

                case FW_FILTER_USB_WHEELTYPE.CSR:
                    m_WheelName = "CSR";
                    m_iWheelModel = FW_DEVICE_MODEL.CSR;
                    break;

                // All four base types share one rim mapping, so the model depends only on the rim.
                // For example, WheelType CSL with rim CSWRBMW gives the model CSW_BMW and the name
                // "CSL (BMW)". CSWRSTOCK and unlisted rims leave the model unchanged; unlisted
                // rims show "No Rim", while UNINITIALIZED and UNKNOWN show "?" and set CSW_NO_RIM.
                case FW_FILTER_USB_WHEELTYPE.CSW:
                case FW_FILTER_USB_WHEELTYPE.CSWV2:
                case FW_FILTER_USB_WHEELTYPE.CSL:
                case FW_FILTER_USB_WHEELTYPE.CSLE:
                    {
                        switch (m_iRimType)
                        {
                            case FW_FILTER_USB_RIMTYPE.CSWRFORM:
                                m_iWheelModel = FW_DEVICE_MODEL.CSW_FORMULA;
                                sWheelRim = "Formula";
                                break;
                            case FW_FILTER_USB_RIMTYPE.CSWRBMW:
                                m_iWheelModel = FW_DEVICE_MODEL.CSW_BMW;
                                sWheelRim = "BMW";
                                break;
                            case FW_FILTER_USB_RIMTYPE.CSWRPORSCHE:
                                m_iWheelModel = FW_DEVICE_MODEL.CSW_PORSCHE;
                                sWheelRim = "Porsche";
                                break;
                            case FW_FILTER_USB_RIMTYPE.CSWRSTOCK:
                                sWheelRim = "Stock";
                                break;
                            case FW_FILTER_USB_RIMTYPE.CSWRUH:
                                m_iWheelModel = FW_DEVICE_MODEL.CSW_UH;
                                sWheelRim = "Universal Hub";
                                break;
                            case FW_FILTER_USB_RIMTYPE.CSWRUHX:
                                m_iWheelModel = FW_DEVICE_MODEL.CSW_UHX;
                                sWheelRim = "Universal Hub XB1";
                                break;
                            case FW_FILTER_USB_RIMTYPE.CSWCSL:
                                m_iWheelModel = FW_DEVICE_MODEL.CSW_CSL_RP1X;
                                sWheelRim = "CSL RP1X";
                                break;
                            case FW_FILTER_USB_RIMTYPE.UNINITIALIZED:
                            case FW_FILTER_USB_RIMTYPE.UNKNOWN:
                                m_iWheelModel = FW_DEVICE_MODEL.CSW_NO_RIM;
                                sWheelRim = "?";
                                break;
                            default:
                                sWheelRim = "No Rim";
                                break;
                        }

                        // The outer case admits only these four types, so this default branch is
                        // never reached.
                        switch (m_iWheelType)
                        {
                            case FW_FILTER_USB_WHEELTYPE.CSW:
                                m_WheelName = "CSW (" + sWheelRim + ")";
                                break;
                            case FW_FILTER_USB_WHEELTYPE.CSWV2:
                                m_WheelName = "CSWV2 (" + sWheelRim + ")";
                                break;
                            case FW_FILTER_USB_WHEELTYPE.CSL:
                                m_WheelName = "CSL (" + sWheelRim + ")";
                                break;
                            case FW_FILTER_USB_WHEELTYPE.CSLE:
                                m_WheelName = "CSLE (" + sWheelRim + ")";
                                break;
                            default:
                                break;
                        }

                    }
                    break;

                case FW_FILTER_USB_WHEELTYPE.UNKNOWN:
                    m_WheelName = "UNKNOWN";
                    break;

                case FW_FILTER_USB_WHEELTYPE.UNINITIALIZED:
                    m_WheelName = "UNINITIALIZED";
                    m_iWheelModel = FW_DEVICE_MODEL.UNINITIALIZED;
                    break;

                default:
                    break;
            }


        }
        /// <summary>
        /// Opens the filter driver's control device with share mode 0, then sends a reload request
        /// with no input or output buffer. If the acquire report fails, no request and no release
        /// are sent and the method returns false. The control handle is closed on both paths. The
        /// release result is not checked.
        /// </summary>
        private bool ControlDeviceRegistryReload()
        {
            bool bStatus = false;

            SafeFileHandle iDriverHandle;

            iDriverHandle = Win32.CreateFile(@"\\.\FWFilterUsb", Win32.GENERIC_WRITE | Win32.GENERIC_READ, 0, IntPtr.Zero, Win32.OPEN_EXISTING, Win32.FILE_ATTRIBUTE_NORMAL, 0);

            if (CDOAcquire())
            {
                uint iBytesReturned = 0;

                bStatus = Win32.DeviceIoControl(iDriverHandle, FWConstants.IOCTL_FW_FILTER_USB_REGISTRY_SETTINGS_RELOAD, IntPtr.Zero, 0, IntPtr.Zero, 0, ref iBytesReturned, IntPtr.Zero);
                CDORelease();
            }
            iDriverHandle.Close();
            return bStatus;
        }
        /// <summary>
        /// Asks the filter driver for this device's registry key name. An unmanaged buffer sized to
        /// the structure is allocated and filled, the request writes into it, and the result is
        /// marshaled back. The buffer is allocated and freed only inside the acquire branch.
        /// Returns the request status, or false when the acquire report fails.
        /// </summary>
        private bool GetHardwareKeyName()
        {
            bool bStatus = false;

            SafeFileHandle iDriverHandle = Win32.CreateFile(@"\\.\FWFilterUsb", Win32.GENERIC_WRITE | Win32.GENERIC_READ, 0, IntPtr.Zero, Win32.OPEN_EXISTING, Win32.FILE_ATTRIBUTE_NORMAL, 0);

            if (CDOAcquire())
            {
                FW_FILTER_USB_IOCTLINFO_REGISTRY_HARDWARE_KEYNAME_GET iOutFilter = new FW_FILTER_USB_IOCTLINFO_REGISTRY_HARDWARE_KEYNAME_GET();
                int cbOutFilterSize = Marshal.SizeOf(iOutFilter);
                IntPtr pOutFilter = Marshal.AllocHGlobal(cbOutFilterSize);
                Marshal.StructureToPtr(iOutFilter, pOutFilter, true);

                uint iBytesReturned = 0;

                bStatus = Win32.DeviceIoControl(iDriverHandle,
                                        FWConstants.IOCTL_FW_FILTER_USB_REGISTRY_HARDWARE_KEYNAME_GET,
                                        IntPtr.Zero, 0,
                                        pOutFilter, (uint)cbOutFilterSize,
                                        ref iBytesReturned, IntPtr.Zero);
                if (bStatus)
                {
                    iOutFilter = (FW_FILTER_USB_IOCTLINFO_REGISTRY_HARDWARE_KEYNAME_GET)Marshal.PtrToStructure(pOutFilter, typeof(FW_FILTER_USB_IOCTLINFO_REGISTRY_HARDWARE_KEYNAME_GET));


                    // Strips the kernel prefix so the path works with Registry.LocalMachine. For
                    // example, "\REGISTRY\MACHINE\SYSTEM\Foo" becomes "SYSTEM\Foo", after removing
                    // 18 characters.
                    m_RegistryHardwareKeyName = iOutFilter.Name.Substring("\\REGISTRY\\MACHINE\\".Length);
                }


                CDORelease();
                Marshal.FreeHGlobal(pOutFilter);
            }
            iDriverHandle.Close();
            return bStatus;
        }



        /// <summary>
        /// The report sent here has 0 in its first byte and 0xFF in the other seven bytes.
        /// CDORelease sends eight zero bytes, and every driver request in this class sits between
        /// the two.
        /// </summary>
        private bool CDOAcquire()
        {
            return SendCommand(0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF);
        }
        private bool CDORelease()
        {
            return SendCommand(0, 0, 0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Copies the eight arguments, in order, into offsets 0 to 7 of an unmanaged buffer. It
        /// then issues one synchronous WriteFile call. The result is WriteFile's success flag; the
        /// count of bytes written is not compared with 8.
        /// </summary>
        public bool SendCommand(byte Byte1, byte Byte2, byte Byte3, byte Byte4, byte Byte5, byte Byte6, byte Byte7, byte Byte8)
        {

            if (m_DeviceHandleWrite == null)
            {
                return false;
            }


            bool bStatus = true;
            uint lpNumberOfBytesWritten = 0;
            int nNumberOfBytesToWrite = 8;


            IntPtr lpBuffer = Marshal.AllocHGlobal(nNumberOfBytesToWrite);

            Marshal.WriteByte(lpBuffer, 0, Byte1);
            Marshal.WriteByte(lpBuffer, 1, Byte2);
            Marshal.WriteByte(lpBuffer, 2, Byte3);
            Marshal.WriteByte(lpBuffer, 3, Byte4);
            Marshal.WriteByte(lpBuffer, 4, Byte5);
            Marshal.WriteByte(lpBuffer, 5, Byte6);
            Marshal.WriteByte(lpBuffer, 6, Byte7);
            Marshal.WriteByte(lpBuffer, 7, Byte8);

            bStatus = Win32.WriteFile(m_DeviceHandleWrite, lpBuffer, (uint)nNumberOfBytesToWrite, ref lpNumberOfBytesWritten, IntPtr.Zero);

            Marshal.FreeHGlobal(lpBuffer);

            return bStatus;
        }

        /// <summary>
        /// Bools are stored as 1 or 0. The method returns true even when the key name is empty and
        /// nothing was written. Unlike SetWheelRotation, it does not ask the driver to reload.
        /// </summary>
        public bool UpdateFFBSettings(bool bEnable, int iOverallStrength, int iDamperStrength, int iSpringStrength, int iConstantStrength, bool AllowGames)
        {
            RegistrySettingsSet("EnableFFB", Convert.ToInt32(bEnable));

            RegistrySettingsSet("OverallStrength", iOverallStrength);
            RegistrySettingsSet("DampeningStrength", iDamperStrength);
            RegistrySettingsSet("SpringStrength", iSpringStrength);
            RegistrySettingsSet("ConstantStrength", iConstantStrength);
            RegistrySettingsSet("AllowGamesToModifyFFB", Convert.ToInt32(AllowGames));

            return true;
        }

        private void RegistrySettingsSet(string sValueName, int iValue)
        {
            if (m_RegistryHardwareKeyName == "")
                return;

            // Opens the key writable. An int passed to SetValue is stored as REG_DWORD, which
            // matches how RetrieveSettingsFromRegistry unboxes values.
            RegistryKey iRegistryKey = Registry.LocalMachine.OpenSubKey(m_RegistryHardwareKeyName, true);

            iRegistryKey.SetValue(sValueName, iValue);
            iRegistryKey.Close();
        }

        /// <summary>
        /// Writes WheelRotation and then asks the driver to reload its settings; the reload result
        /// is ignored. The cached m_nWheelRotation is not changed, so WheelRotation keeps the old
        /// value until ReloadRegistrySettings runs.
        /// </summary>
        public void SetWheelRotation(int iValue)
        {
            if (m_RegistryHardwareKeyName == "")
                return;

            RegistryKey iRegistryKey = Registry.LocalMachine.OpenSubKey(m_RegistryHardwareKeyName, true);

            iRegistryKey.SetValue("WheelRotation", iValue);
            iRegistryKey.Close();

            ControlDeviceRegistryReload();
        }

        /// <summary>
        /// Nine LED bits are held in a 16-bit mask, with the high byte in report offset 4 and the
        /// low byte in offset 5. The fill starts at bit 8, giving mask 0x0100 (high 0x01, low
        /// 0x00), and ends at 0x01FF. Three blinks follow. The blinks send 0xFFFF and 0 without
        /// touching iLedActive, so clearing starts from 0x01FF, first sends 0x01FE, and ends at 0.
        /// The whole run takes about 2.45 seconds.
        /// </summary>
        public void WheelRevLedTest()
        {
            byte iLedsCount = 9;
            ushort iLedActive = 0;

            for (int i = iLedsCount - 1; i >= 0; i--)
            {

                ushort iLedBit = (ushort)(1 << i);

                iLedActive |= iLedBit;

                byte iLowByte = (byte)(iLedActive & 0xFF);
                byte iHighByte = (byte)(iLedActive >> 8);

                SendCommand(0x00, 0xF8, 9, 8, iHighByte, iLowByte, 0x00, 0x00);
                System.Threading.Thread.Sleep(50);
            }
            for (int i = 0; i < 3; i++)
            {
                SendCommand(0x00, 0xF8, 9, 8, 0xFF, 0xFF, 0x00, 0x00);
                System.Threading.Thread.Sleep(150);
                SendCommand(0x00, 0xF8, 9, 8, 0, 0, 0x00, 0x00);
                System.Threading.Thread.Sleep(150);
                SendCommand(0x00, 0xF8, 9, 8, 0xFF, 0xFF, 0x00, 0x00);
                System.Threading.Thread.Sleep(150);
            }
            System.Threading.Thread.Sleep(200);
            for (int i = 0; i < iLedsCount; i++)
            {

                // Clearing runs from bit 0 upward, the reverse of the fill.
                ushort iLedBit = (ushort)(1 << i);

                iLedActive &= (ushort)~iLedBit;

                byte iLowByte = (byte)(iLedActive & 0xFF);
                byte iHighByte = (byte)(iLedActive >> 8);

                SendCommand(0x00, 0xF8, 9, 8, iHighByte, iLowByte, 0x00, 0x00);
                System.Threading.Thread.Sleep(50);
            }

        }

        /// <summary>
        /// Sends four fixed masks in the same offset 4 and 5 layout as WheelRevLedTest, holds each
        /// for one second, and ends with all bits cleared.
        /// </summary>
        public void WheelRp1xLedTest()
        {
            SendCommand(0x00, 0xF8, 9, 8, 0x01, 0xC0, 0x00, 0x00);
            System.Threading.Thread.Sleep(1000);
            SendCommand(0x00, 0xF8, 9, 8, 0x00, 0x08, 0x00, 0x00);
            System.Threading.Thread.Sleep(1000);
            SendCommand(0x00, 0xF8, 9, 8, 0x00, 0x01, 0x00, 0x00);
            System.Threading.Thread.Sleep(1000);
            SendCommand(0x00, 0xF8, 9, 8, 0x01, 0xFF, 0x00, 0x00);
            System.Threading.Thread.Sleep(1000);
            SendCommand(0x00, 0xF8, 9, 8, 0x00, 0x00, 0x00, 0x00);
        }
       
        /// <summary>
        /// Sends the same report twice, one second apart, changing only its last byte from 1 to 0.
        /// </summary>
        public void WheelVibrationTest()
        {
            SendCommand(0x00, 0xF8, 9, 1, 0x03, 0xFF, 0xFF, 0x01);
            System.Threading.Thread.Sleep(1000);
            SendCommand(0x00, 0xF8, 9, 1, 0x03, 0xFF, 0xFF, 0x00);                
        }

        /// <summary>
        /// Runs seven patterns in turn. Each pattern sends the report to indexes 0 to 3, carried in
        /// offset 4, with three payload bytes that are each 0x00 or 0xFF. A 400 ms pause follows
        /// each pattern, so the run takes about 2.9 seconds.
        /// </summary>
        public void WheelBaseCswLedTest()
        {

           
            for (int i=0;i<4;i++)
            {
                SendCommand(0x00, 0xF8, 9, 0x11, (byte)i, 0x00, 0xFF, 0x00);
                System.Threading.Thread.Sleep(2);
            }
            System.Threading.Thread.Sleep(400);
            for (int i = 0; i < 4; i++)
            {
                SendCommand(0x00, 0xF8, 9, 0x11, (byte)i, 0x00, 0x00, 0xFF);
                System.Threading.Thread.Sleep(2);
            }
            System.Threading.Thread.Sleep(400);
            for (int i = 0; i < 4; i++)
            {
                SendCommand(0x00, 0xF8, 9, 0x11, (byte)i, 0xFF, 0xFF, 0xFF);
                System.Threading.Thread.Sleep(2);
            }
            System.Threading.Thread.Sleep(400);
            for (int i = 0; i < 4; i++)
            {
                SendCommand(0x00, 0xF8, 9, 0x11, (byte)i, 0xFF, 0x00, 0xFF);
                System.Threading.Thread.Sleep(2);
            }
            System.Threading.Thread.Sleep(400);
            for (int i = 0; i < 4; i++)
            {
                SendCommand(0x00, 0xF8, 9, 0x11, (byte)i, 0xFF, 0xFF, 0x00);
                System.Threading.Thread.Sleep(2);
            }
            System.Threading.Thread.Sleep(400);
            for (int i = 0; i < 4; i++)
            {
                SendCommand(0x00, 0xF8, 9, 0x11, (byte)i, 0x00, 0xFF, 0xFF);
                System.Threading.Thread.Sleep(2);
            }
            System.Threading.Thread.Sleep(400);
            for (int i = 0; i < 4; i++)
            {
                SendCommand(0x00, 0xF8, 9, 0x11, (byte)i, 0xFF, 0x00, 0x00);
                System.Threading.Thread.Sleep(2);
            }
            System.Threading.Thread.Sleep(400);

        }

        /// <summary>
        /// Fixes the first report byte at 0, matching every other report here. The write result is
        /// discarded.
        /// </summary>
        public void CustomFfbSendCommand(byte Byte2, byte Byte3, byte Byte4, byte Byte5, byte Byte6, byte Byte7, byte Byte8)
        {
            SendCommand(0x00, Byte2, Byte3, Byte4, Byte5, Byte6, Byte7, Byte8);
        }

        /// <summary>
        /// Three payload bytes, at offsets 5 to 7, are filled one after another starting from bit
        /// 7. Value goes 0x80, 0xC0, and so on up to 0xFF, and it is reset between bytes. After
        /// three blinks, each byte is cleared in reverse order, from the last byte back to the
        /// first.
        /// </summary>
        public void Wheel7SegmentDisplayTest()
        {
            int Value = 0;
            int i = 0;

            SendCommand(0x00, 0xF8, 9, 1, 0x02, 0x00, 0x00, 0x00);

            for (i = 7; i >= 0; i--)
            {
                Value += (int)Math.Pow(2, i);
                System.Threading.Thread.Sleep(78);
                SendCommand(0x00, 0xF8, 9, 1, 0x02, (byte)Value, 0x00, 0x00);
            }
            Value = 0;

            for (i = 7; i >= 0; i--)
            {
                Value += (int)Math.Pow(2, i);
                System.Threading.Thread.Sleep(78);
                SendCommand(0x00, 0xF8, 9, 1, 0x02, 0xFF, (byte)Value, 0x00);
            }
            Value = 0;

            for (i = 7; i >= 0; i--)
            {
                Value += (int)Math.Pow(2, i);
                System.Threading.Thread.Sleep(78);
                SendCommand(0x00, 0xF8, 9, 1, 0x02, 0xFF, 0xFF, (byte)Value);
            }

            for (i = 0; i < 3; i++)
            {
                SendCommand(0x00, 0xF8, 9, 1, 0x02, 0xFF, 0xFF, 0xFF);
                System.Threading.Thread.Sleep(110);
                SendCommand(0x00, 0xF8, 9, 1, 0x02, 0, 0, 0);
                System.Threading.Thread.Sleep(110);
                SendCommand(0x00, 0xF8, 9, 1, 0x02, 0xFF, 0xFF, 0xFF);
                System.Threading.Thread.Sleep(110);
            }


            for (i = 7; i >= 0; i--)
            {
                System.Threading.Thread.Sleep(78);

                // 2^i − 1 drops the top set bit each step. For i = 7 it gives 0x7F, for i = 6 it
                // gives 0x3F, and for i = 0 it gives 0x00, so the byte ends cleared. Math.Pow is
                // exact for these small powers.
                Value = (int)Math.Pow(2, i) - 1;

                SendCommand(0x00, 0xF8, 9, 1, 0x02, 0xFF, 0xFF, (byte)Value);
            }

            for (i = 7; i >= 0; i--)
            {
                System.Threading.Thread.Sleep(78);

                Value = (int)Math.Pow(2, i) - 1;

                SendCommand(0x00, 0xF8, 9, 1, 0x02, 0xFF, (byte)Value, 0x00);
            }

            for (i = 7; i >= 0; i--)
            {
                System.Threading.Thread.Sleep(78);

                Value = (int)Math.Pow(2, i) - 1;

                SendCommand(0x00, 0xF8, 9, 1, 0x02, (byte)Value, 0x00, 0x00);
            }
        }

        /// <summary>
        /// On a change, re-reads all settings, which updates name, model and type, then stores the
        /// rim read here. Any exception resets the cached rim to UNINITIALIZED and returns false. A
        /// later successful read then differs from UNINITIALIZED and returns true, which forces a
        /// full reload.
        /// </summary>
        public bool CheckRimTypeChangeAndUpdate()
        {
            if (m_RegistryHardwareKeyName == "")
                return false;


            try
            {
                RegistryKey iRegistryKey = Registry.LocalMachine.OpenSubKey(m_RegistryHardwareKeyName);

                object oRimType = iRegistryKey.GetValue("RimType");
                iRegistryKey.Close();
                FW_FILTER_USB_RIMTYPE iRimType = (FW_FILTER_USB_RIMTYPE)oRimType;

                if (m_iRimType != iRimType)
                {
                    RetrieveSettingsFromRegistry();
                    m_iRimType = iRimType;
                    return true;
                }
            }

            catch (Exception)
            {
                m_iRimType = FW_FILTER_USB_RIMTYPE.UNINITIALIZED;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Same comparison as CheckRimTypeChangeAndUpdate, but it updates nothing on a change. A
        /// failed read still resets the cached rim to UNINITIALIZED.
        /// </summary>
        public bool CheckRimTypeChange()
        {

            if (m_RegistryHardwareKeyName == "")
                return false;


            try
            {
                RegistryKey iRegistryKey = Registry.LocalMachine.OpenSubKey(m_RegistryHardwareKeyName);

                object oRimType = iRegistryKey.GetValue("RimType");
                iRegistryKey.Close();
                FW_FILTER_USB_RIMTYPE iRimType = (FW_FILTER_USB_RIMTYPE)oRimType;

                if (m_iRimType != iRimType)
                {
                    return true;
                }
            }

            catch (Exception)
            {
                m_iRimType = FW_FILTER_USB_RIMTYPE.UNINITIALIZED;
                return false;
            }

            return false;
        }



        public string SymbolicLinkName
        {
            get { return m_strSymbolicLinkName; }
            set { m_strSymbolicLinkName = value; }
        }
        public string HardwareId
        {
            get { return m_strHardwareId; }
            set { m_strHardwareId = value; }
        }
        /// <summary>
        /// These setters change only the cached values. The next RetrieveSettingsFromRegistry call
        /// overwrites the wheel type and the rim type.
        /// </summary>
        public FW_FILTER_USB_WHEELTYPE WheelType
        {
            get { return m_iWheelType; }
            set { m_iWheelType = value; }
        }
        public FW_FILTER_USB_RIMTYPE RimType
        {
            get { return m_iRimType; }
            set { m_iRimType = value; }
        }
        public SafeFileHandle DeviceHandle
        {
            get { return m_DeviceHandle; }
            set { m_DeviceHandle = value; }
        }
        public FileStream FileStreamDeviceData
        {
            get { return m_fileStreamDeviceData; }
            set { m_fileStreamDeviceData = value; }
        }
        public IntPtr DeviceNotificationHandle
        {
            get { return m_hDeviceNotification; }
            set { m_hDeviceNotification = value; }
        }

        public FW_DEVICE_MODEL WheelModel
        {
            get { return m_iWheelModel; }
            set { m_iWheelModel = value; }
        }

        /// <summary>
        /// Read-only. To change it, call SetWheelRotation and then ReloadRegistrySettings so that
        /// the cached value matches the registry.
        /// </summary>
        public uint WheelRotation
        {
            get { return m_nWheelRotation; }
        }

        public string WheelName
        {
            get { return m_WheelName; }
            set { m_WheelName = value; }
        }


    }

}
