/*
 * Exercises the wheel jobs against the test base's devices, comparing the hex report lines each
 * device logs and the values its driver key holds. Each test takes a wheel from the enumerator by
 * hardware id and runs one job. It then reads back what was logged since the base cleared the log,
 * so the assertions cover every report in order. The later tests change the driver key directly,
 * to check when the wheel object notices new settings and takes them in.
 */
using System;
using System.Linq;
using Xunit;

namespace FWLogBeta.Tests
{
    public class FWheelTests : StandInTest
    {
        [Fact]
        public void RevLedTestFillsFlashesAndClearsTheNineLeds()
        {
            Wheel(CSLE).WheelRevLedTest();

            string[] reports = Reports(CSLE);
            // Nine LEDs filled one at a time, then flashed, then cleared give 27 reports. In the
            // mask bytes, 01 FF sets 0x1FF, which is all nine bits, and reports[18] with 01 FE
            // drops only the lowest bit.
            Assert.Equal(27, reports.Length);
            Assert.Equal("00 F8 09 08 01 00 00 00", reports[0]);
            Assert.Equal("00 F8 09 08 01 FF 00 00", reports[8]);
            Assert.Equal("00 F8 09 08 FF FF 00 00", reports[9]);
            Assert.Equal("00 F8 09 08 00 00 00 00", reports[10]);
            Assert.Equal("00 F8 09 08 01 FE 00 00", reports[18]);
            Assert.Equal("00 F8 09 08 00 00 00 00", reports[26]);
        }

        [Fact]
        public void Rp1xLedTestSendsItsFiveMasks()
        {
            Wheel(CSWV2).WheelRp1xLedTest();

            Assert.Equal(new[] { "00 F8 09 08 01 C0 00 00", "00 F8 09 08 00 08 00 00", "00 F8 09 08 00 01 00 00",
                                 "00 F8 09 08 01 FF 00 00", "00 F8 09 08 00 00 00 00" }, Reports(CSWV2));
        }

        [Fact]
        public void VibrationTestStartsAndStopsVibration()
        {
            Wheel(CSLE).WheelVibrationTest();

            // Only the last byte differs between the two reports: 01 starts vibration and 00 stops
            // it.
            Assert.Equal(new[] { "00 F8 09 01 03 FF FF 01", "00 F8 09 01 03 FF FF 00" }, Reports(CSLE));
        }

        [Fact]
        public void BaseLedTestSetsAllFourLedsToSevenColours()
        {
            Wheel(CSWV2).WheelBaseCswLedTest();

            string[] reports = Reports(CSWV2);
            // Four LEDs times seven colours make 28 reports, and the first four reports give LEDs
            // 00 to 03 the same colour in turn.
            Assert.Equal(28, reports.Length);
            Assert.Equal(new[] { "00 F8 09 11 00 00 FF 00", "00 F8 09 11 01 00 FF 00", "00 F8 09 11 02 00 FF 00", "00 F8 09 11 03 00 FF 00" },
                         reports.Take(4));
            Assert.Equal("00 F8 09 11 03 FF 00 00", reports[27]);
        }

        [Fact]
        public void SevenSegmentDisplayTestFillsFlashesAndClears()
        {
            Wheel(CSLE).Wheel7SegmentDisplayTest();

            string[] reports = Reports(CSLE);
            // Every report uses the same 02 prefix, and the three bytes after it carry the segment
            // pattern, from all clear through FF FF FF and back to zero.
            Assert.Equal(58, reports.Length);
            Assert.Equal("00 F8 09 01 02 00 00 00", reports[0]);
            Assert.Equal("00 F8 09 01 02 80 00 00", reports[1]);
            Assert.Equal("00 F8 09 01 02 FF 80 00", reports[9]);
            Assert.Equal("00 F8 09 01 02 FF FF FF", reports[24]);
            Assert.Equal("00 F8 09 01 02 00 00 00", reports[26]);
            Assert.Equal("00 F8 09 01 02 FF FF 7F", reports[34]);
            Assert.Equal("00 F8 09 01 02 7F 00 00", reports[50]);
            Assert.Equal("00 F8 09 01 02 00 00 00", reports[57]);
        }

        [Fact]
        public void CustomCommandSendsItsSevenBytesAfterAZero()
        {
            // Seven bytes are passed, and the log line shows them preceded by the 00 that begins
            // every report here.
            Wheel(CSLE).CustomFfbSendCommand(0xF8, 0x09, 0x01, 0x03, 0x10, 0x20, 0x30);

            Assert.Equal(new[] { "00 F8 09 01 03 10 20 30" }, Reports(CSLE));
        }

        [Fact]
        public void SetWheelRotationWritesTheKeyAndTheReloadRefreshesIt()
        {
            FWheel csle = Wheel(CSLE);

            csle.SetWheelRotation(540);

            Assert.Equal(540, DriverKey(CSLE).GetValue("WheelRotation"));
            // The write is bracketed by an all-FF report and an all-zero report around a reload.
            // WheelRotation still reads 900 until ReloadRegistrySettings reads the key again.
            Assert.Equal(new[] { "00 FF FF FF FF FF FF FF", "reload", "00 00 00 00 00 00 00 00" }, Reports(CSLE));
            Assert.Equal(900u, csle.WheelRotation);

            csle.ReloadRegistrySettings();
            Assert.Equal(540u, csle.WheelRotation);
        }

        [Fact]
        public void UpdateFFBSettingsWritesItsSixValues()
        {
            Assert.True(Wheel(CSLE).UpdateFFBSettings(true, 80, 30, 20, 60, false));

            string[] names = { "EnableFFB", "OverallStrength", "DampeningStrength", "SpringStrength", "ConstantStrength", "AllowGamesToModifyFFB" };
            // Booleans are stored as 1 and 0, and the strengths are stored as given.
            Assert.Equal(new object[] { 1, 80, 30, 20, 60, 0 }, names.Select(name => DriverKey(CSLE).GetValue(name)));
        }

        [Fact]
        public void RimChangeIsReportedAndThenTakenIn()
        {
            FWheel csle = Wheel(CSLE);
            DriverKey(CSLE).SetValue("RimType", (int)FW_FILTER_USB_RIMTYPE.CSWRBMW);

            // CheckRimTypeChange only reports the change: called twice it stays true, and the name
            // keeps the old rim. The Update variant takes the new rim in once and then reports no
            // change.
            Assert.True(csle.CheckRimTypeChange());
            Assert.True(csle.CheckRimTypeChange());
            Assert.Equal("CSLE (Porsche)", csle.WheelName);

            Assert.True(csle.CheckRimTypeChangeAndUpdate());
            Assert.Equal("CSLE (BMW)", csle.WheelName);
            Assert.Equal(FW_DEVICE_MODEL.CSW_BMW, csle.WheelModel);
            Assert.False(csle.CheckRimTypeChangeAndUpdate());
            Assert.False(csle.CheckRimTypeChange());
        }

        [Fact]
        public void AFailedRimReadResetsTheRimSoTheNextReadIsAChange()
        {
            FWheel csle = Wheel(CSLE);
            // With RimType missing the read fails, so the call returns false and leaves RimType at
            // UNINITIALIZED. Writing a real rim afterwards then counts as a change.
            DriverKey(CSLE).DeleteValue("RimType");

            Assert.False(csle.CheckRimTypeChangeAndUpdate());
            Assert.Equal(FW_FILTER_USB_RIMTYPE.UNINITIALIZED, csle.RimType);

            DriverKey(CSLE).SetValue("RimType", (int)FW_FILTER_USB_RIMTYPE.CSWRPORSCHE);
            Assert.True(csle.CheckRimTypeChangeAndUpdate());
        }

        [Fact]
        public void SendCommandAfterWheelCloseSendsNothing()
        {
            FWheel csle = Wheel(CSLE);

            csle.WheelClose();

            // Once the wheel is closed, SendCommand returns false and nothing reaches the log.
            Assert.False(csle.SendCommand(0x00, 0xF8, 0x09, 0x01, 0x03, 0xFF, 0xFF, 0x01));
            Assert.Empty(Reports(CSLE));
        }
    }
}
