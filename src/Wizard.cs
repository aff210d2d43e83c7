/*
 * Builds a window with a port table, a button row and a read-only debug box, and loads every entry
 * of the Updates resource set into a Firmwares store that logs to that box. Showing the form, or
 * pressing Check devices, rebuilds the table as a header plus one row per serial port and starts
 * an initial-checks worker for each UpdateTarget. Workers report back through the Refresh and
 * ThreadDone delegates, which redraw all rows from Targets. A non-null Thread on a target marks it
 * as busy: a busy target blocks rescans and is what Cancel aborts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Forms;

namespace SerialFirmwareUpdater
{
    /*
     * The main window: loads the embedded firmware, shows one row per serial port with the
     * device found there, and checks, updates or cancels on the ticked rows.
     */
    class Wizard : Form
    {
        public Firmwares FW;
        List<UpdateTarget> Targets = new List<UpdateTarget>();
        TableLayoutPanel tblTargets;
        TextBox txtDebug;

        public Wizard()
        {
            Text = "Serial Firmware Updater";
            ClientSize = new Size(800, 500);

            tblTargets = new TableLayoutPanel();
            tblTargets.Dock = DockStyle.Top;
            tblTargets.Height = 200;
            tblTargets.AutoScroll = true;
            // Eight columns hold a checkbox, six text cells and a progress bar; AddRow must add
            // exactly eight controls per row, and RefreshTargets finds cells by this count.
            tblTargets.ColumnCount = 8;

            FlowLayoutPanel pnlButtons = new FlowLayoutPanel();
            pnlButtons.Dock = DockStyle.Top;
            pnlButtons.Height = 35;
            AddButton(pnlButtons, "Check devices", delegate { CheckDevices(); });
            AddButton(pnlButtons, "Update ticked", delegate { StartUpdates(); });
            AddButton(pnlButtons, "Cancel", delegate { CancelUpdates(); });

            txtDebug = new TextBox();
            txtDebug.Dock = DockStyle.Fill;
            txtDebug.Multiline = true;
            txtDebug.ReadOnly = true;
            txtDebug.ScrollBars = ScrollBars.Both;

            // Docking is laid out from the last added control backwards, so the table takes the
            // top edge, the buttons sit under it and the debug box fills the rest.
            Controls.Add(txtDebug);
            Controls.Add(pnlButtons);
            Controls.Add(tblTargets);

            FW = new Firmwares(txtDebug);
            // Each resource name becomes the firmware name, such as EP356_C; a resource whose
            // value is not a byte array throws InvalidCastException here.
            foreach (DictionaryEntry de in Updates.ResourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true))
            {
                FW.AddNewEntryFromData((string)de.Key, (byte[])de.Value);
            }
            FW.DumpEntries();
        }

        static void AddButton(Control parent, string text, EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.Click += click;
            parent.Controls.Add(b);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // the workers BeginInvoke on this form, so its handle must exist first
            CheckDevices();
        }

        /// <summary>
        /// Returns with nothing changed while any worker is still running, so a busy target is
        /// never dropped from the table.
        /// </summary>
        void CheckDevices()
        {
            foreach (UpdateTarget ut in Targets)
            {
                if (ut.Thread != null)
                {
                    return;
                }
            }
            Targets.Clear();
            tblTargets.Controls.Clear();
            // Blank labels fill the checkbox and progress-bar columns, so the header uses all
            // eight cells and data rows start at control index 8.
            AddRow(new Label(), new string[] { "Port", "Model", "HW rev", "Device ver", "Update ver", "Status" }, new Label());
            foreach (string port in SerialPort.GetPortNames())
            {
                UpdateTarget ut = new UpdateTarget(FW);
                ut.PortName = port;
                ut.WizardForm = this;
                ut.Refresh = RefreshTargets;
                ut.ThreadDone = TargetDone;
                ut.PB = new ProgressBar();
                CheckBox cb = new CheckBox();
                cb.CheckedChanged += delegate { ut.DoUpdate = cb.Checked; };
                // Six empty labels hold the places that RefreshTargets fills in from the target.
                AddRow(cb, new string[6], ut.PB);
                Targets.Add(ut);
            }
            RefreshTargets();
            foreach (UpdateTarget ut in Targets)
            {
                ut.StartThread(UpdateTarget.WorkerAction.initialChecks);
            }
        }

        void AddRow(Control first, string[] cells, Control last)
        {
            tblTargets.Controls.Add(first);
            foreach (string s in cells)
            {
                Label l = new Label();
                l.Text = s;
                l.AutoSize = true;
                tblTargets.Controls.Add(l);
            }
            tblTargets.Controls.Add(last);
        }

        void RefreshTargets()
        {
            for (int i = 0; i < Targets.Count; i++)
            {
                UpdateTarget ut = Targets[i];
                string[] cells = { ut.PortName, ut.DevModel, ut.HWRev, ut.DeviceVer.ToString(), ut.UpdateVer.ToString(), ut.Status };
                for (int c = 0; c < cells.Length; c++)
                {
                    // Row i starts at control (i+1)*8: for the first target the checkbox is
                    // control 8 and its port name, c = 0, is control 9.
                    tblTargets.Controls[(i + 1) * tblTargets.ColumnCount + c + 1].Text = cells[c];
                }
                ((CheckBox)tblTargets.Controls[(i + 1) * tblTargets.ColumnCount]).Checked = ut.DoUpdate;
                // A value outside the bar's Minimum to Maximum range, 0 to 100 by default, throws.
                ut.PB.Value = ut.PercentDone;
            }
        }

        void TargetDone(UpdateTarget ut)
        {
            // Clearing Thread lets CheckDevices rescan and keeps Cancel from aborting this target.
            ut.Thread = null;
            RefreshTargets();
        }

        void StartUpdates()
        {
            foreach (UpdateTarget ut in Targets)
            {
                if (ut.DoUpdate)
                {
                    ut.StartThread(UpdateTarget.WorkerAction.applyUpdate);
                }
            }
        }

        void CancelUpdates()
        {
            foreach (UpdateTarget ut in Targets)
            {
                if (ut.Thread != null)
                {
                    ut.AbortUpdate();
                }
            }
        }
    }
}
