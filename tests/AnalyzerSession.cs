using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BCReport;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BCReport.Tests
{
    /// <summary>
    /// The program's main window in a folder of its own, optionally with the stand-in analyzer
    /// (stubs/analyzer.py) on a pseudo-terminal that the window finds among its serial ports.
    /// The stand-in's data file is the example stubs/analyzer-bc8000.txt with the given
    /// "key=value" lines put in place of the example's lines of the same key.
    /// </summary>
    sealed class AnalyzerSession : IDisposable
    {
        const string Port = "/dev/ttyUSB-COM9";
        static readonly string Stubs = FindStubs();
        readonly string previousDirectory = Directory.GetCurrentDirectory();
        readonly Process standIn;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "bcreport-" + Guid.NewGuid().ToString("N"));
        public readonly Form1 Form;

        AnalyzerSession(bool withStandIn, string[] dataLines)
        {
            Directory.CreateDirectory(Folder);
            if (withStandIn)
            {
                var lines = File.ReadAllLines(Path.Combine(Stubs, "analyzer-bc8000.txt")).ToList();
                foreach (string line in dataLines)
                    lines[lines.FindIndex(l => l.StartsWith(line.Split('=')[0] + "="))] = line;
                string dataFile = Path.Combine(Folder, "analyzer.txt");
                File.WriteAllLines(dataFile, lines);

                File.Delete(Port);
                standIn = Process.Start(new ProcessStartInfo("socat",
                    "pty,raw,echo=0,link=" + Port + " \"EXEC:python3 " + Path.Combine(Stubs, "analyzer.py") + " " + dataFile + ",pty,raw,echo=0\"")
                    { UseShellExecute = false });
                WaitFor(() => File.Exists(Port), 10);
            }
            Directory.SetCurrentDirectory(Folder);
            Form = new Form1();
            Form.Show();
        }

        public static AnalyzerSession WithStandIn(params string[] dataLines) => new AnalyzerSession(true, dataLines);

        public static AnalyzerSession WindowOnly() => new AnalyzerSession(false, null);

        /// <summary>The folder the program writes into (its rootFolderName, under Mono a plain name).</summary>
        public string DataFolder => Path.Combine(Folder, @"c:\Torrinex\");

        public T Get<T>(string name) => (T)Member(name).GetValue(Form);

        public void Set(string name, object value) => Member(name).SetValue(Form, value);

        public object Call(string method, params object[] args) =>
            typeof(Form1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Form, args);

        public void Click(string handler) => Call(handler, Form, EventArgs.Empty);

        public string Status => Get<Label>("label1").Text;

        /// <summary>Presses Connect and waits until the discovery state machine is idle again.</summary>
        public void Connect()
        {
            Click("button3Discover_Click");
            WaitFor(() => Get<int>("startDiscoverResult") != 0 && Get<int>("stateMachine000") == 0);
        }

        /// <summary>Stops the stand-in, as when the analyzer is unplugged.</summary>
        public void StopStandIn()
        {
            standIn.Kill();
            standIn.WaitForExit();
        }

        /// <summary>Keeps the window's messages flowing until the condition holds; fails after the timeout.</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 60, bool pump = true)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                if (pump)
                    Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Waits for the program's message box, closes it and returns its text.</summary>
        public static string CloseMessageBox(bool pump = true)
        {
            Form box = null;
            WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null, 30, pump);
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            box.BeginInvoke(new Action(box.Close));
            return text;
        }

        /// <summary>Runs an action that shows a message box on this thread and returns the box's text.</summary>
        public static string MessageOf(Action action)
        {
            string text = null;
            var closer = new Thread(() => text = CloseMessageBox(false));
            closer.Start();
            action();
            closer.Join();
            return text;
        }

        static FieldInfo Member(string name) =>
            typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);

        static string FindStubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs");
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
            Directory.SetCurrentDirectory(previousDirectory);
            if (standIn != null)
            {
                if (!standIn.HasExited)
                    StopStandIn();
                File.Delete(Port);
            }
        }
    }
}
