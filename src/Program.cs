/*
 * Starts the program: reads key=value arguments, applies them to static settings, then runs a
 * message loop around a form that is usually hidden. Values are lowercased and read with TryParse,
 * so unreadable values leave the defaults. The server, send interval and reporting frequency are
 * set before Form1 is built and monitoring starts, because the client and monitor read them from
 * then on. The form is shown and then hidden so its window exists to receive the registered
 * messages.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

namespace SmartByteTelemetry
{
    static class Program
    {
        static Dictionary<string, string> _dictCmdline = new Dictionary<string, string>();

        static void ParseCommandLine(string[] args)
        {
            foreach (string arg in args)
            {
                string[] kv = arg.Split('=');
                if (kv.Length == 2)
                {
                    // Key and value are both lowercased, e.g. "Visible=True" is stored as
                    // visible=true, and a later duplicate replaces an earlier one.
                    _dictCmdline[kv[0].ToLower()] = kv[1].ToLower();
                }
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ParseCommandLine(args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool bStartVisible = false;
            string strBoolValue;
            if (_dictCmdline.TryGetValue("visible", out strBoolValue))
            {
                // A value TryParse cannot read leaves the flag false.
                bool.TryParse(strBoolValue, out bStartVisible);
            }

            bool bResetSettings = false;
            if (_dictCmdline.TryGetValue("resetsettings", out strBoolValue))
            {
                bool.TryParse(strBoolValue, out bResetSettings);
                if (bResetSettings)
                {
                    // The reset happens before the form exists, so the FirstRun and Uninstalled
                    // checks in InitializeMonitoring see the default values.
                    Settings1.Default.Reset();
                    Settings1.Default.Save();
                }
            }

            string strIntValue;
            int iValue;
            // Only a value that parses as an int replaces the default, and it is passed on without
            // a range check.
            if (_dictCmdline.TryGetValue("sendmessageintervalseconds", out strIntValue) && int.TryParse(strIntValue, out iValue))
            {
                DellTelemetryWrapper.SetSendMessageIntervalSeconds(iValue);
            }

            if (_dictCmdline.TryGetValue("secondsreportingfrequency", out strIntValue) && int.TryParse(strIntValue, out iValue))
            {
                SmartbyteActivityMonitor.SetSecondsReportingFrequency(iValue);
            }


            bool bTestServer = false;
            if (_dictCmdline.TryGetValue("testserver", out strBoolValue))
            {
                bool.TryParse(strBoolValue, out bTestServer);
                if (bTestServer)
                {
                    // This must run before the first telemetry send, since the client reads the
                    // server settings once, when it is built.
                    DellTelemetryWrapper.SetServer(true);
                }
            }

            Form1 form1 = new Form1(bStartVisible);

            if (bResetSettings)
            {
                form1.LogString("Settings have been Cleared");
            }

            if (bTestServer)
            {
                form1.LogString("Using Test Server");
            }
            else
            {
                form1.LogString("Using Production Server");
            }

            form1.LogString("Current SendMessageIntervalSeconds is " + DellTelemetryWrapper.GetSendMessageIntervalSeconds().ToString());
            form1.LogString("Current SecondsReportingFrequency is " + SmartbyteActivityMonitor.GetSecondsReportingFrequency().ToString());

            form1.InitializeMonitoring();
            form1.Show();// to force running AppDispatcher, but immediately hides itself if bStartVisible param is false.
            // Hiding after Show keeps the window handle, so WndProc still receives messages. When
            // visible, Normal replaces the Minimized state set by the designer.
            if (!bStartVisible) form1.Hide(); else form1.WindowState = FormWindowState.Normal;
            // No main form is given, so the loop ends only through Application.Exit in FormClosed.
            Application.Run();
        }
    }
}
