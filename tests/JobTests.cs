/*
 * Exercises the whole program through the Harness, using the real local message store and, for
 * monitoring, the state-file network service. The tests cover start arguments, the FirstRun and
 * Uninstall events kept in settings, the two broadcast window messages, reports of changed limits
 * and of downloads over 90 percent, the content of a queued message, and what closing the form
 * stops. The store file, the settings and the wrapper's server choice all outlive a test. So a
 * test notes the message count first, judges only the messages added after it, and puts back any
 * server or registry change it makes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using KillerService;
using Microsoft.Win32;
using Xunit;
using static SmartByteTelemetry.Tests.Harness;
using EventID = SmartByteTelemetry.DellTelemetryWrapper.eEventID;

namespace SmartByteTelemetry.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartOptionsAreLoggedAndANonNumericValueKeepsTheDefault()
        {
            // The interval is read before the start so the log can be checked against it: "abc"
            // must leave it at this value.
            int iInterval = DellTelemetryWrapper.GetSendMessageIntervalSeconds();
            string[] args = { "Visible=True", "testserver=true", "sendmessageintervalseconds=abc", "secondsreportingfrequency=7" };
            // The entry point runs with the arguments on a background thread, so this thread stays
            // free to poll for the form, and a hung start cannot keep the test process alive.
            new Thread(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
            Form1 form = null;
            // Polls up to 100 times at 100 ms, about ten seconds; if no Form1 opens, form stays
            // null and the reflection below throws.
            for (int i = 0; i < 100 && form == null; i++)
            {
                Thread.Sleep(100);
                form = Application.OpenForms.OfType<Form1>().FirstOrDefault();
            }

            var listBox = (ListBox)Field(form, "listBox1");
            // The list box belongs to the form's thread, so it is read and the form closed inside
            // Invoke rather than from the test thread.
            string log = (string)form.Invoke(new Func<string>(() =>
            {
                form.Close();
                return string.Join("\n", listBox.Items.Cast<object>());
            }));
            // The server choice is static, so the test server that testserver=true picked is
            // switched off here, or later tests would use it.
            DellTelemetryWrapper.SetServer(false);

            Assert.Contains("Using Test Server", log);
            Assert.Contains("Current SendMessageIntervalSeconds is " + iInterval, log);
            Assert.Contains("Current SecondsReportingFrequency is 7", log);
        }

        [Fact]
        public void FirstRunIsQueuedOncePerSettingsResetAndRetriedWhenQueuingFails()
        {
            // After Reset the first Run queues FirstRun and the second does not, so exactly one
            // such message follows iBefore.
            Settings1.Default.Reset();
            int iBefore = Messages().Count;
            Run();
            Run();
            Assert.Equal(1, Count(EventID.FirstRun, iBefore));

            Settings1.Default.Reset();
            // With the store broken, queuing fails and FirstRun must stay true; Reload reads what
            // was saved rather than the values held in memory.
            WithBrokenStore(() => Run());
            Settings1.Default.Reload();
            Assert.True(Settings1.Default.FirstRun);

            // A working Run now retries, so the count from iBefore becomes 2 and the flag is saved
            // as false.
            Run();
            Settings1.Default.Reload();
            Assert.False(Settings1.Default.FirstRun);
            Assert.Equal(2, Count(EventID.FirstRun, iBefore));
        }

        [Fact]
        public void UninstallIsQueuedWhenTheServiceKeyGoesAndAReturnIsOnlySaved()
        {
            const string strKey = @"SYSTEM\CurrentControlSet\Services\RfeCoSvc";
            Registry.LocalMachine.CreateSubKey(strKey).Close();
            // This Run, with the key present, sets the starting point before counting begins.
            Run();
            int iBefore = Messages().Count;
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(strKey);
                // Only the first Run after the key goes queues Uninstall; the second finds
                // Uninstalled already saved and adds nothing.
                Run();
                Run();
                Assert.Equal(1, Count(EventID.Uninstall, iBefore));
                Settings1.Default.Reload();
                Assert.True(Settings1.Default.Uninstalled);

                Registry.LocalMachine.CreateSubKey(strKey).Close();
                // Bringing the key back clears the saved flag without queuing anything, so the
                // count stays 1.
                Run();
                Assert.Equal(1, Count(EventID.Uninstall, iBefore));
                Settings1.Default.Reload();
                Assert.False(Settings1.Default.Uninstalled);
            }
            finally
            {
                // With false, a key that is already gone does not throw, so cleanup works
                // whichever step failed.
                Registry.LocalMachine.DeleteSubKeyTree(strKey, false);
            }
        }

        [Fact]
        public void TheTwoBroadcastMessagesAreQueuedAndAnotherGoesToTheBaseForm()
        {
            // The form is neither shown nor monitored; WndProc is called by reflection with
            // hand-made messages.
            var form = new Form1(true);
            bool bBaseGotFocus = false;
            form.GotFocus += (sender, e) => bBaseGotFocus = true;
            int iBefore = Messages().Count;
            var wndProc = typeof(Form1).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            const int WM_SETFOCUS = 7;
            // RegisterWindowMessage returns the same id for the same name, so these match the ids
            // the form registers for the two broadcasts.
            foreach (int iMsg in new[] { (int)Win32API.RegisterWindowMessage("SmartByte_SettingsChanged"), (int)Win32API.RegisterWindowMessage("SmartByte_AppLaunched"), WM_SETFOCUS })
            {
                wndProc.Invoke(form, new object[] { Message.Create(IntPtr.Zero, iMsg, IntPtr.Zero, IntPtr.Zero) });
            }
            form.Dispose();

            // The two broadcasts add exactly two messages, EventIds 40 then 8, and WM_SETFOCUS
            // adds none. Instead it reaches the base handling, which raises GotFocus.
            Assert.Equal(new[] { 40, 8 }, Messages().Skip(iBefore).Select(m => (int)m["EventId"]));
            Assert.True(bBaseGotFocus);
        }

        [Fact]
        public void AChangedLimitIsQueuedOncePerReportingPeriodAndMinusOneFallsBackToTheInterface()
        {
            SmartbyteActivityMonitor.SetSecondsReportingFrequency(4);
            // Limits are 1000/2000 until 5 s, -1/-1 until 6.5 s, then 1000/3000. With a 4-second
            // period, the 8-second run must yield exactly one SettingsChanged message, which
            // reports the interface's 5000/6000 in place of -1 and not the later 3000.
            var queued = RunMonitored(8, t => "BandwidthControl true\nInterface 5000 6000\nNetwork n " + (t < 5 ? "1000 2000" : t < 6.5 ? "-1 -1" : "1000 3000"));

            var changed = queued.Single(m => (int)m["EventId"] == (int)EventID.SmartByte_SettingsChanged);
            Assert.Equal("True", (string)changed["BandwidthChanged"]);
            Assert.Equal("6000", (string)changed["NewD"]);
            Assert.Equal("5000", (string)changed["NewU"]);

            // The service disconnects and connects again while the worker still sleeps.
            SmartbyteActivityMonitor.SetSecondsReportingFrequency(1);
            // The handler is called by reflection, so the state file stays present while the
            // monitor sees a disconnect and a reconnect. The test passes only if reporting resumes
            // and queues the download limit's change to 3000 at 2 s.
            queued = RunMonitored(4, t => "BandwidthControl true\nNetwork n 1000 " + (t < 2 ? "2000" : "3000"), form =>
            {
                var monitor = Field(form, "_smartbyteActivityMonitor");
                var handler = monitor.GetType().GetMethod("Service_ConnectionChangedState", BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (bool bConnected in new[] { false, true })
                {
                    handler.Invoke(monitor, new object[] { null, new ServiceConnectionStateEventArgs { Connected = bConnected } });
                }
            });
            Assert.Contains(queued, m => (string)m["NewD"] == "3000");
        }

        [Theory]
        [InlineData(true, 2, 6000, true)]
        [InlineData(true, 4, 6000, false)] // the second process has the default priority, 4
        [InlineData(true, 2, 3000, false)]
        [InlineData(false, 2, 6000, false)]
        public void DownloadsAbove90PercentAcrossTwoPrioritiesAreQueued(bool bControl, int iPriority, long lRate, bool bReported)
        {
            SmartbyteActivityMonitor.SetSecondsReportingFrequency(1);
            // Byte counts grow by lRate each second, so each process's rate comes out near lRate.
            // Against the 10000 download limit, two processes at 6000 make 12000, above 9000,
            // while two at 3000 make 6000, below it. A report also needs bandwidth control on and
            // two different priorities, here 2 and the default 4.
            var queued = RunMonitored(3.5, t => string.Format("BandwidthControl {0}\nPriorityDefault 4\nNetwork n 1000 10000\nProcess a {1} 0 {2}\nProcess b -1 0 {2}", bControl, iPriority, (long)(lRate * t)));

            Assert.Equal(bReported, queued.Any(m => (int)m["EventId"] == (int)EventID.Over90BandwidthPercentUsage && (string)m["AdditionalData1"] == "90%"));
        }

        [Fact]
        public void AQueuedMessageHoldsTheEventTheServersKeyTheMetadataAndTheTimeAndAFailureIsKept()
        {
            int iBefore = Messages().Count;
            // The test server makes the queued message carry the test key checked below.
            DellTelemetryWrapper.SetServer(true);
            Assert.True(DellTelemetryWrapper.SendMessage(EventID.Over90BandwidthPercentUsage, new Dictionary<string, string> { { "AdditionalData1", "90%" }, { "TS", "caller" } }));
            DellTelemetryWrapper.SetServer(false);

            var message = Messages().Skip(iBefore).Single();
            Assert.Equal(38, (int)message["EventId"]);
            Assert.Equal("YOUR_TEST_API_KEY", (string)message["ApiKey"]);
            Assert.Equal("90%", (string)message["AdditionalData1"]);
            // The caller's "caller" TS is replaced: the field must parse in this format and fall
            // within the last minute of UTC time.
            var ts = DateTime.ParseExact((string)message["TS"], "yyyy-MM-dd HH:mm:ss.fff", null);
            Assert.InRange(ts, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

            // A broken store makes SendMessage return false. The last error still names the store
            // path after the next, successful call, so a success does not clear it.
            WithBrokenStore(() => Assert.False(DellTelemetryWrapper.SendMessage(EventID.FirstRun, null)));
            Assert.True(DellTelemetryWrapper.SendMessage(EventID.FirstRun, null));
            Assert.Contains(StorePath, DellTelemetryWrapper.GetLastError());
        }

        [Fact]
        public void ClosingTheFormShutsTheMonitorTheServiceAndTheScheduleDown()
        {
            Settings1.Default.Reset(); // FirstRun starts the client and its schedule
            Environment.SetEnvironmentVariable("NETWORK_SERVICE_STATE", StatePath);
            // With the state file present at start, the service counts as connected when
            // monitoring initializes.
            File.WriteAllText(StatePath, "BandwidthControl true");
            BackgroundWorker worker = null;
            Run(form => worker = (BackgroundWorker)Field(Field(form, "_smartbyteActivityMonitor"), "_backgroundWorker"));
            bool bServiceEvent = false;
            EventHandler<ServiceConnectionStateEventArgs> handler = (sender, e) => bServiceEvent = true;
            SmartbyteActivityMonitor._IKillerNetworkService.ServiceConnectionChangedState += handler;
            // The handler is added after the form has closed. Deleting the file and waiting two
            // seconds, longer than the service's one-second poll, would raise the event if the
            // poll were still running.
            File.Delete(StatePath);
            Thread.Sleep(2000);
            SmartbyteActivityMonitor._IKillerNetworkService.ServiceConnectionChangedState -= handler;

            Assert.True(worker.CancellationPending);
            Assert.False(bServiceEvent);
            // A null timer on the client shows that the send schedule was stopped, not merely left
            // idle.
            Assert.Null(Field(Field(typeof(DellTelemetryWrapper), "_client"), "_timer"));
        }
    }
}
