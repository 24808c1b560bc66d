/*
 * Runs a usually hidden window that turns registered window messages and install-state checks into
 * telemetry events and logs each attempt to a list box. The constructor registers two message
 * names and writes the event ID legend. InitializeMonitoring must then run once: it sends a
 * pending FirstRun, compares the install state with the saved one and creates the activity
 * monitor, which calls back into LogAndSendMessage from its worker thread. Saved settings record
 * the one-time events already queued, so each is reported once. Closing the form stops the
 * monitor, the network service and the telemetry client, then exits.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;

namespace SmartByteTelemetry
{
    public partial class Form1 : Form
    {
        const string _strSmartByte_SettingsChanged = "SmartByte_SettingsChanged";
        const string _strSmartByte_AppLaunched = "SmartByte_AppLaunched";

        /// <summary>
        /// Numbers from RegisterWindowMessage; any process registering the same string gets the
        /// same number, which lets other programs reach WndProc.
        /// </summary>
        static UInt32 _iMSG_SmartByte_SettingsChanged;
        static UInt32 _iMSG_SmartByte_AppLaunched;

        /// <summary>
        /// This stays null until InitializeMonitoring, and FormClosed calls Shutdown on it.
        /// </summary>
        SmartbyteActivityMonitor _smartbyteActivityMonitor;
        bool _bFormVisible;

        // convert command line argument (ex. ["CPU=10","Memory=24"]) to a dictionaryof <string,string> (ex. {"CPU","10"} {"Memory","24"})
        internal static Dictionary<string, string> StringArrayToDictionary(string[] args)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                // An item without exactly one '=' is skipped, e.g. "a=b=c" splits into three
                // parts. A repeated key keeps its last value, and case is kept, unlike Program's
                // parser.
                string[] kv = arg.Split('=');
                if (kv.Length == 2)
                {
                    dictionary[kv[0]] = kv[1];
                }
            }
            return dictionary;
        }

        void DumpEventsAndIDs()
        {
            LogString("Log contains messagse prior to delivery.  Failures listed after entries.");
            LogString("      Messagse ID's are:");
            LogString("            FirstRun=\t\t\t\t\t" + (int)DellTelemetryWrapper.eEventID.FirstRun);
            LogString("            Uninstall=\t\t\t\t\t" + (int)DellTelemetryWrapper.eEventID.Uninstall);
            LogString("            SmartByte_AppLaunched=\t\t\t" + (int)DellTelemetryWrapper.eEventID.SmartByte_AppLaunched);
            LogString("            SmartByte_SettingsChanged=\t\t\t" + (int)DellTelemetryWrapper.eEventID.SmartByte_SettingsChanged);
            LogString("            Over90BandwidthPercentUsage=\t\t" + (int)DellTelemetryWrapper.eEventID.Over90BandwidthPercentUsage);
        }

        void CheckForFirstRun()
        // only report 'FirstRun' message once after Settings are cleared.
        {
            // Because of the short-circuit, nothing is sent once the flag is false. The flag is
            // cleared and saved only after the event is queued, so a failed send is retried on the
            // next start.
            if (Settings1.Default.FirstRun && LogAndSendMessage(DellTelemetryWrapper.eEventID.FirstRun, null))
            {
                Settings1.Default.FirstRun = false;
                Settings1.Default.Save();
            }
        }

        void CheckForUninstall()
        {
            bool bUninstalled = false;

            // When this service key is missing under HKLM, the program is treated as uninstalled.
            RegistryKey registryKeyUninstall = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\RfeCoSvc");
            if (registryKeyUninstall == null)
            {
                bUninstalled = true;
            }
            else
            {
                registryKeyUninstall.Close();
            }

            {
                // Only a change from the saved state acts. A move to uninstalled must queue an
                // Uninstall event before the new state is saved, so a failure retries next start.
                // A move back to installed saves without sending anything.
                if (Settings1.Default.Uninstalled != bUninstalled)
                {
                    bool bLogUninstalledStatus = true;
                    if (bUninstalled)
                    {
                        bLogUninstalledStatus = LogAndSendMessage(DellTelemetryWrapper.eEventID.Uninstall, null);
                    }

                    if (bLogUninstalledStatus)
                    {
                        Settings1.Default.Uninstalled = bUninstalled;
                        Settings1.Default.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Logging comes first so every attempt appears, and the return value decides whether the
        /// one-time settings are saved.
        /// </summary>
        internal bool LogAndSendMessage(DellTelemetryWrapper.eEventID eventId, Dictionary<string, string> dictMettaData)
        {
            LogMessage(eventId, dictMettaData);

            bool bMessageSent = DellTelemetryWrapper.SendMessage(eventId, dictMettaData);

            if (!bMessageSent)
            {
                string strError = DellTelemetryWrapper.GetLastError();
                LogString("     Error ->" + strError + "<-");
            }

            return bMessageSent;
        }

        internal void LogString(string strToLog)
        {
            // Before Show, Visible is false, so startup lines appear only when the form was asked
            // to start visible.
            if (_bFormVisible || this.Visible)
            {
                // The activity monitor calls this from its background worker, so the list box
                // update is marshalled to the UI thread with Invoke.
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() =>
                    {
                        listBox1.Items.Add(strToLog);
                    }));
                }
                else
                {
                    listBox1.Items.Add(strToLog);
                }
            }
        }

        public Form1(bool bFormVisible)
        {
            _bFormVisible = bFormVisible;

            // Registration happens in the constructor, before Main shows the form and WndProc
            // starts comparing against these numbers.
            _iMSG_SmartByte_SettingsChanged = Win32API.RegisterWindowMessage(_strSmartByte_SettingsChanged);
            _iMSG_SmartByte_AppLaunched = Win32API.RegisterWindowMessage(_strSmartByte_AppLaunched);
             
            InitializeComponent();

            DumpEventsAndIDs();
        }

        private void LogMessage(DellTelemetryWrapper.eEventID eventId, Dictionary<string, string> dictMettaData)
        {
            // The line is local time and the event name, then "   -   " and pairs joined by
            // commas, e.g. FirstRun with {CPU:10} gives "<time>     FirstRun   -   CPU = 10".
            DateTime now = DateTime.Now;

            string strToLog = now.ToString();
            strToLog = strToLog + "     " + eventId.ToString();

            int index = 0;
            if (dictMettaData != null)
            {
                strToLog = strToLog + "   -   ";
                foreach (var kp in dictMettaData)
                {
                    // The post-increment puts the separator before every pair except the first.
                    if (index++ > 0)
                        strToLog = strToLog + ",    ";
                    strToLog = strToLog + kp.Key.ToString() + " = " + kp.Value.ToString();
                }
            }

            LogString(strToLog);
        }

        protected override void WndProc(ref Message m)
        {
            //received "SmartByte_SettingsChanged" Message
            if (m.Msg == _iMSG_SmartByte_SettingsChanged)
            {
                LogAndSendMessage(DellTelemetryWrapper.eEventID.SmartByte_SettingsChanged, null);
            }
            //received "SmartByte_AppLaunched" Message
            else if (m.Msg == _iMSG_SmartByte_AppLaunched)
            {
                LogAndSendMessage(DellTelemetryWrapper.eEventID.SmartByte_AppLaunched, null);
            }
            else
            // Let the base form process the message we don't care about.
            {
                base.WndProc(ref m);
            }
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Stops the monitor's worker, then the shared network service, then the telemetry
            // schedule. Application.Exit is needed because Main runs the loop without a main form.
            _smartbyteActivityMonitor.Shutdown();
            SmartbyteActivityMonitor._IKillerNetworkService.Shutdown();
            DellTelemetryWrapper.Shutdown();
            Application.Exit();
        }

        public void InitializeMonitoring()
        {
            // Main runs this once before showing the form; the rule line separates the startup
            // settings from monitoring output.
            LogString("------------------------------------------------------------------------------------------------------------------------------");

            CheckForFirstRun();

            CheckForUninstall();

            // Building the monitor connects to the network service and may start background
            // polling at once.
            _smartbyteActivityMonitor = new SmartbyteActivityMonitor(this);
        }
    }
}
