using System;
using System.Windows.Forms;

namespace FWLogBeta
{
    /// <summary>
    /// The main window: it lists the attached wheels and runs the device jobs on the selected one.
    /// </summary>
    public class frmMain : Form
    {
        protected FWheelEnumerator m_FWheelEnumerator;
        protected ListView m_lvWheels;
        protected NumericUpDown[] m_nudCustomBytes;
        protected NumericUpDown m_nudRotation;
        protected CheckBox m_chkEnableFFB;
        protected NumericUpDown m_nudOverallStrength;
        protected NumericUpDown m_nudDamperStrength;
        protected NumericUpDown m_nudSpringStrength;
        protected NumericUpDown m_nudConstantStrength;
        protected CheckBox m_chkAllowGames;
        protected Timer m_tmrRimCheck;

        public frmMain()
        {
            Text = "FWLogBeta";
            Width = 720;
            Height = 420;

            m_lvWheels = new ListView();
            m_lvWheels.Name = "lvWheels";
            m_lvWheels.View = View.Details;
            m_lvWheels.FullRowSelect = true;
            m_lvWheels.MultiSelect = false;
            m_lvWheels.HideSelection = false;
            m_lvWheels.Dock = DockStyle.Top;
            m_lvWheels.Height = 150;
            m_lvWheels.Columns.Add("WheelName", 200);
            m_lvWheels.Columns.Add("HardwareId", 160);
            m_lvWheels.Columns.Add("WheelModel", 140);
            m_lvWheels.Columns.Add("WheelRotation", 100);

            FlowLayoutPanel pnlJobs = new FlowLayoutPanel();
            pnlJobs.Dock = DockStyle.Fill;

            AddJobButton(pnlJobs, "Rev LED test", delegate (FWheel fw) { fw.WheelRevLedTest(); });
            AddJobButton(pnlJobs, "RP1X LED test", delegate (FWheel fw) { fw.WheelRp1xLedTest(); });
            AddJobButton(pnlJobs, "Vibration test", delegate (FWheel fw) { fw.WheelVibrationTest(); });
            AddJobButton(pnlJobs, "Base LED test", delegate (FWheel fw) { fw.WheelBaseCswLedTest(); });
            pnlJobs.SetFlowBreak(AddJobButton(pnlJobs, "7-segment test", delegate (FWheel fw) { fw.Wheel7SegmentDisplayTest(); }), true);

            AddLabel(pnlJobs, "Custom command (bytes 2 to 8):");
            m_nudCustomBytes = new NumericUpDown[7];
            for (int i = 0; i < m_nudCustomBytes.Length; i++)
            {
                m_nudCustomBytes[i] = AddNumber(pnlJobs, 0xFF);
                m_nudCustomBytes[i].Hexadecimal = true;
            }
            pnlJobs.SetFlowBreak(AddJobButton(pnlJobs, "Send", delegate (FWheel fw)
            {
                fw.CustomFfbSendCommand(CustomByte(0), CustomByte(1), CustomByte(2), CustomByte(3), CustomByte(4), CustomByte(5), CustomByte(6));
            }), true);

            AddLabel(pnlJobs, "Rotation:");
            m_nudRotation = AddNumber(pnlJobs, 2520);
            pnlJobs.SetFlowBreak(AddJobButton(pnlJobs, "Set", delegate (FWheel fw)
            {
                fw.SetWheelRotation((int)m_nudRotation.Value);
                fw.ReloadRegistrySettings();           // WheelRotation is refreshed only from the registry
                ListWheels();
            }), true);

            m_chkEnableFFB = AddCheckBox(pnlJobs, "Enable FFB");
            AddLabel(pnlJobs, "Overall:");
            m_nudOverallStrength = AddNumber(pnlJobs, 100);
            AddLabel(pnlJobs, "Damper:");
            m_nudDamperStrength = AddNumber(pnlJobs, 100);
            AddLabel(pnlJobs, "Spring:");
            m_nudSpringStrength = AddNumber(pnlJobs, 100);
            AddLabel(pnlJobs, "Constant:");
            m_nudConstantStrength = AddNumber(pnlJobs, 100);
            m_chkAllowGames = AddCheckBox(pnlJobs, "Allow games to modify FFB");
            AddJobButton(pnlJobs, "Apply", delegate (FWheel fw)
            {
                fw.UpdateFFBSettings(m_chkEnableFFB.Checked, (int)m_nudOverallStrength.Value, (int)m_nudDamperStrength.Value,
                                     (int)m_nudSpringStrength.Value, (int)m_nudConstantStrength.Value, m_chkAllowGames.Checked);
            });

            Controls.Add(pnlJobs);
            Controls.Add(m_lvWheels);

            m_FWheelEnumerator = new FWheelEnumerator(Handle);   // Device messages come to this window
            ListWheels();

            m_tmrRimCheck = new Timer();
            m_tmrRimCheck.Interval = 1000;
            m_tmrRimCheck.Tick += tmrRimCheck_Tick;
            m_tmrRimCheck.Start();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Win32.WM_DEVICECHANGE)
            {
                m_FWheelEnumerator.OnDeviceChange(m);
                ListWheels();
            }

            base.WndProc(ref m);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            m_tmrRimCheck.Stop();
            m_FWheelEnumerator.CleanUp();
            base.OnFormClosed(e);
        }

        private void ListWheels()
        {
            m_lvWheels.Items.Clear();

            foreach (FWheel fw in m_FWheelEnumerator.WheelList)
            {
                m_lvWheels.Items.Add(new ListViewItem(new string[] { fw.WheelName, fw.HardwareId, fw.WheelModel.ToString(), fw.WheelRotation.ToString() }));
            }
        }

        private void tmrRimCheck_Tick(object sender, EventArgs e)
        {
            bool bChanged = false;

            foreach (FWheel fw in m_FWheelEnumerator.WheelList)
            {
                bChanged |= fw.CheckRimTypeChangeAndUpdate();
            }

            if (bChanged)
            {
                ListWheels();
            }
        }

        private byte CustomByte(int index)
        {
            return (byte)m_nudCustomBytes[index].Value;
        }

        // Adds a button that runs the job on the selected wheel; with no wheel selected it does nothing
        private Button AddJobButton(Control parent, string strText, Action<FWheel> job)
        {
            Button btn = new Button();
            btn.Text = strText;
            btn.AutoSize = true;
            btn.Click += delegate
            {
                if (m_lvWheels.SelectedIndices.Count > 0)
                {
                    job(m_FWheelEnumerator.GetWheelAt(m_lvWheels.SelectedIndices[0]));
                }
            };
            parent.Controls.Add(btn);
            return btn;
        }

        private NumericUpDown AddNumber(Control parent, int nMaximum)
        {
            NumericUpDown nud = new NumericUpDown();
            nud.Maximum = nMaximum;
            nud.Width = 60;
            parent.Controls.Add(nud);
            return nud;
        }

        private CheckBox AddCheckBox(Control parent, string strText)
        {
            CheckBox chk = new CheckBox();
            chk.Text = strText;
            chk.AutoSize = true;
            parent.Controls.Add(chk);
            return chk;
        }

        private void AddLabel(Control parent, string strText)
        {
            Label lbl = new Label();
            lbl.Text = strText;
            lbl.AutoSize = true;
            parent.Controls.Add(lbl);
        }
    }
}
