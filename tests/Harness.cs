using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

// The program's parts share static state (settings, client, network service), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartByteTelemetry.Tests
{
    static class Harness
    {
        public static string StorePath
        {
            get { return Path.Combine(Path.GetTempPath(), "TelemetryMessages.json"); }
        }

        public static string StatePath
        {
            get { return Path.Combine(Path.GetTempPath(), "network-state.txt"); }
        }

        /// <summary>The messages in the local store, oldest first.</summary>
        public static List<JObject> Messages()
        {
            return File.Exists(StorePath) ? JArray.Parse(File.ReadAllText(StorePath)).Select(m => JObject.Parse((string)m["Message"])).ToList() : new List<JObject>();
        }

        public static int Count(DellTelemetryWrapper.eEventID eventId, int iSkip)
        {
            return Messages().Skip(iSkip).Count(m => (int)m["EventId"] == (int)eventId);
        }

        public static object Field(object o, string name)
        {
            var type = o as Type ?? o.GetType();
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o is Type ? null : o);
        }

        /// <summary>
        /// Starts the form and its monitoring as Program.Main does, runs the action, then closes the
        /// form, which shuts everything down.
        /// </summary>
        public static void Run(Action<Form1> during = null)
        {
            var form = new Form1(true);
            form.InitializeMonitoring();
            form.Show();
            during?.Invoke(form);
            form.Close();
        }

        /// <summary>
        /// Runs the program for the given seconds with the network service fed a state file,
        /// rewritten every 100 ms from its elapsed time, after the start action has run; returns the
        /// messages queued meanwhile.
        /// </summary>
        public static List<JObject> RunMonitored(double seconds, Func<double, string> state, Action<Form1> start = null)
        {
            Environment.SetEnvironmentVariable("NETWORK_SERVICE_STATE", StatePath);
            int iBefore = Messages().Count;
            var clock = Stopwatch.StartNew();
            File.WriteAllText(StatePath, state(0));
            Run(form =>
            {
                start?.Invoke(form);
                while (clock.Elapsed.TotalSeconds < seconds)
                {
                    Thread.Sleep(100);
                    Application.DoEvents(); // the monitor logs through Invoke on this thread
                    File.WriteAllText(StatePath + ".new", state(clock.Elapsed.TotalSeconds));
                    File.Replace(StatePath + ".new", StatePath, null);
                }
            });
            File.Delete(StatePath);
            Thread.Sleep(1200); // lets a poll already under way finish
            return Messages().Skip(iBefore).ToList();
        }

        /// <summary>Runs the action with a folder where the store file should be.</summary>
        public static void WithBrokenStore(Action action)
        {
            string saved = File.Exists(StorePath) ? File.ReadAllText(StorePath) : "[]";
            File.Delete(StorePath);
            Directory.CreateDirectory(StorePath);
            try
            {
                action();
            }
            finally
            {
                Directory.Delete(StorePath);
                File.WriteAllText(StorePath, saved);
            }
        }
    }
}
