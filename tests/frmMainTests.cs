/*
 * Drives the main form over the same devices. It checks the names shown in the wheel list, and
 * that a job button sends its reports only to the wheel selected there.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FWLogBeta.Tests
{
    public class frmMainTests : StandInTest
    {
        [Fact]
        public void StartListsTheJalnerioDevicesOnly()
        {
            using (frmMain form = new frmMain())
            {
                Assert.Equal(new[] { "CSLE (Porsche)", "CSWV2 (Formula)", "CSUSB (Handbrake)", "LOADCELL TESTER" },
                             WheelList(form).Items.Cast<ListViewItem>().Select(item => item.Text));
                form.Close();
            }
        }

        [Fact]
        public void JobButtonsRunOnTheSelectedWheelOnly()
        {
            using (frmMain form = new frmMain())
            {
                form.Show();
                // The job buttons sit in the form's single FlowLayoutPanel and are found by
                // caption.
                Button btnVibration = form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(btn => btn.Text == "Vibration test");
                // Clearing after Show means only the clicks below are counted.
                ClearReports();

                btnVibration.PerformClick();
                // With no wheel selected, the click logs nothing for any device.
                Assert.Empty(File.ReadAllLines(ReportsLog));

                // Item 1 is the CSWV2 entry, going by the list order checked above.
                WheelList(form).Items[1].Selected = true;
                btnVibration.PerformClick();
                Assert.Equal(new[] { "00 F8 09 01 03 FF FF 01", "00 F8 09 01 03 FF FF 00" }, Reports(CSWV2));
                form.Close();
            }
        }

        private static ListView WheelList(frmMain form)
        {
            // Find with true searches nested controls too, and Single requires exactly one control
            // named lvWheels.
            return (ListView)form.Controls.Find("lvWheels", true).Single();
        }
    }
}
