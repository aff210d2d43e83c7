/*
 * Runs UpdateTarget against a Python device simulator that each test starts on a fresh path under
 * /tmp. Most tests call DoWork directly on the test thread, with no form or delegates attached.
 * CancelStopsTheUpdate alone uses StartThread, so that it can abort a transfer that is already
 * under way. Checked loads two firmware entries from the resources and runs the initial checks,
 * which set Status, DoUpdate and DeviceVer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SerialFirmwareUpdater.Tests
{
    // Jobs 3, 4 and 5 against stubs/device.py; the test host runs with stubs/ptyshim.so as LD_PRELOAD.
    public class DeviceTests
    {
        /// <summary>
        /// The constructor waits up to 100 × 50 ms, 5 s, for the port path to appear and then
        /// returns anyway, so a slow start shows up as a failed check rather than a hang.
        /// </summary>
        sealed class StandIn : IDisposable
        {
            /// <summary>
            /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own
            /// path.
            /// </summary>
            public readonly string Port = "/tmp/sfu-test-" + Guid.NewGuid().ToString("N");
            readonly Process proc;

            public StandIn(string args)
            {
                string device = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/device.py");
                // Arguments are joined with spaces, so device strings such as "EP356 1 C" reach
                // the script as separate arguments.
                proc = Process.Start(new ProcessStartInfo("python3", device + " " + Port + " " + args) { UseShellExecute = false });
                for (int i = 0; i < 100 && !File.Exists(Port); i++)
                {
                    Thread.Sleep(50);
                }
            }

            public void Stop()
            {
                // SIGSTOP leaves the process alive and the port path in place but stops all
                // answers; Dispose's Kill still ends a stopped process.
                Process.Start("kill", "-STOP " + proc.Id).WaitForExit();
            }

            public void Dispose()
            {
                proc.Kill();
                proc.WaitForExit();
                // Removing the path means a later open on the same port fails.
                File.Delete(Port);
            }
        }

        static UpdateTarget Checked(string port)
        {
            // Built without a debug box, so no log text is kept.
            Firmwares fw = new Firmwares();
            fw.AddNewEntryFromData("EP352", Updates.EP352);
            fw.AddNewEntryFromData("EP356_C", Updates.EP356_C);
            UpdateTarget ut = new UpdateTarget(fw);
            ut.PortName = port;
            ut.DoWork(UpdateTarget.WorkerAction.initialChecks);
            return ut;
        }

        [Theory]
        [InlineData("EP352 0", "Update available")]
        [InlineData("EP356 1 C", "Up to date")]
        [InlineData("EP356 0", "Unsupported device")]
        public void CheckTellsWhatTheDeviceNeeds(string device, string status)
        {
            using (StandIn d = new StandIn(device))
            {
                UpdateTarget ut = Checked(d.Port);
                Assert.Equal(status, ut.Status);
                Assert.Equal(status == "Update available", ut.DoUpdate);
            }
        }

        [Fact]
        public void CheckFailsWhereNoDeviceAnswers()
        {
            Assert.Equal("Check Failed", Checked("/tmp/sfu-test-no-such-port").Status);
        }

        [Fact]
        public void UpdateWritesTheNewVersion()
        {
            using (StandIn d = new StandIn("EP352 0"))
            {
                UpdateTarget ut = Checked(d.Port);
                ut.DoWork(UpdateTarget.WorkerAction.applyUpdate);
                Assert.Equal("Update to v1 done", ut.Status);
                // Rerunning the checks reads the version back from the simulator rather than
                // trusting the update step.
                ut.DoWork(UpdateTarget.WorkerAction.initialChecks);
                Assert.Equal(1, ut.DeviceVer);
                Assert.Equal("Up to date", ut.Status);
            }
        }

        [Fact]
        public void UpdateFailsWhereTheDeviceIsGoneOrSilent()
        {
            // Declared outside the using block so the same target can be reused after its
            // simulator is gone.
            UpdateTarget ut;
            using (StandIn d = new StandIn("EP352 0"))
            {
                ut = Checked(d.Port);
            }
            // unplugged after the check: the port can't be opened
            ut.DoWork(UpdateTarget.WorkerAction.applyUpdate);
            Assert.Equal("Update failed", ut.Status);
            using (StandIn d = new StandIn("EP352 0"))
            {
                ut = Checked(d.Port);
                d.Stop(); // no answer to _firmware
                ut.DoWork(UpdateTarget.WorkerAction.applyUpdate);
                Assert.Equal("Update failed", ut.Status);
            }
        }

        [Fact]
        public void CancelStopsTheUpdate()
        {
            using (StandIn d = new StandIn("EP352 0"))
            {
                UpdateTarget ut = Checked(d.Port);
                ut.StartThread(UpdateTarget.WorkerAction.applyUpdate);
                // Polls every 1 ms until the transfer reports progress or the worker ends on its
                // own.
                while (ut.PercentDone == 0 && ut.Thread.IsAlive)
                {
                    Thread.Sleep(1);
                }
                ut.AbortUpdate();
                // Join waits for the worker's own failure handling before Status is read.
                ut.Thread.Join();
                Assert.Equal("Update failed", ut.Status);
                // back in text mode, still on the old version
                ut.DoWork(UpdateTarget.WorkerAction.initialChecks);
                Assert.Equal("Update available", ut.Status);
            }
        }
    }
}
