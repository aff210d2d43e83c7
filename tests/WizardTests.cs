/*
 * Checks that the Wizard constructor loads the embedded firmware and logs it, and that Firmwares
 * called on a worker thread leaves its debug text to the GUI thread's message queue.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Windows Forms controls are made on one thread at a time: no test classes side by side
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerialFirmwareUpdater.Tests
{
    public class WizardTests
    {
        [Fact]
        public void TheWizardLoadsTheEmbeddedFirmware()
        {
            // Not shown, so OnShown never runs and no ports are scanned.
            using (Wizard w = new Wizard())
            {
                Assert.Equal(1, w.FW.BestVersionAvailableFor("EP352", ""));
                Assert.Equal(1, w.FW.BestVersionAvailableFor("EP356", "C"));
                Assert.Equal(0, w.FW.BestVersionAvailableFor("NOPE", ""));
                // DumpEntries' lines reach the debug box
                TextBox debug = w.Controls.OfType<TextBox>().Single();
                Assert.Contains("Firmware for EP356 HW rev C: v1", debug.Text);
            }
        }

        [Fact]
        public void AWorkerLeavesTheDebugBoxToTheGuiThread()
        {
            using (Form f = new Form())
            {
                TextBox debug = new TextBox();
                f.Controls.Add(debug);
                // Showing the form creates the handle needed to queue work to its thread.
                f.Show();
                Firmwares fw = new Firmwares(debug);
                Thread t = new Thread(() => fw.GetDeviceVersionFromDevice("/tmp/sfu-test-no-such-port"));
                t.Start();
                t.Join();
                // Empty right after Join: the text is queued, not yet written.
                Assert.Equal("", debug.Text);
                // Pumping messages runs the queued writes.
                Application.DoEvents();
                Assert.Contains("Open serial port /tmp/sfu-test-no-such-port\r\nCouldn't open serial port", debug.Text);
            }
        }
    }
}
