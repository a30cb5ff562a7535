using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FWLogBeta.Tests
{
    /// <summary>
    /// A test over the stand-in's devices, report log and driver keys, as the README's test command
    /// lays them. It starts with the wheels found and an empty log, and puts back the device file
    /// and the CSLE's wheel settings afterwards.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        public const string CSLE = "VID_0EB7&PID_0E03";
        public const string CSWV2 = "VID_0EB7&PID_0001";
        public const string HANDBRAKE = "VID_0EB7&PID_1A93";
        public const string LOADCELL = "VID_0EB7&PID_183B";

        protected static readonly string DevicesFile = Environment.GetEnvironmentVariable("FWSTUB_DEVICES");
        protected static readonly string ReportsLog = Environment.GetEnvironmentVariable("FWSTUB_REPORTS");
        private static readonly string[] s_SettingNames = { "WheelType", "RimType", "WheelRotation" };

        private readonly string m_strDevices;
        private readonly object[] m_Settings;
        protected FWheelEnumerator m_Enumerator;

        protected StandInTest()
        {
            m_strDevices = File.ReadAllText(DevicesFile);
            m_Settings = s_SettingNames.Select(name => DriverKey(CSLE).GetValue(name)).ToArray();
            m_Enumerator = new FWheelEnumerator(IntPtr.Zero);
            ClearReports();
        }

        public void Dispose()
        {
            m_Enumerator.CleanUp();
            File.WriteAllText(DevicesFile, m_strDevices);
            for (int i = 0; i < s_SettingNames.Length; i++)
            {
                DriverKey(CSLE).SetValue(s_SettingNames[i], m_Settings[i]);
            }
        }

        protected void Reenumerate()
        {
            m_Enumerator.CleanUp();
            m_Enumerator = new FWheelEnumerator(IntPtr.Zero);
        }

        protected FWheel Wheel(string strHardwareId)
        {
            return m_Enumerator.WheelList.Single(fw => fw.HardwareId == strHardwareId);
        }

        protected static void ClearReports()
        {
            File.WriteAllText(ReportsLog, "");
        }

        // The reports the device received since the log was cleared, without its hardware id
        protected static string[] Reports(string strHardwareId)
        {
            return File.ReadAllLines(ReportsLog).Where(line => line.StartsWith(strHardwareId + " "))
                       .Select(line => line.Substring(strHardwareId.Length + 1)).ToArray();
        }

        protected static RegistryKey DriverKey(string strHardwareId)
        {
            string strLine = File.ReadAllLines(DevicesFile).First(line => line.ToUpper().Contains(strHardwareId));
            return Registry.LocalMachine.OpenSubKey(strLine.Substring(strLine.IndexOf(' ') + 1), true);
        }
    }
}
