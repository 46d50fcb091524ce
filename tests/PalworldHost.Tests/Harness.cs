using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PalworldHost.Tests
{
    /// <summary>
    /// Runs every test body on one long-lived UI thread, the way the program runs its window, and
    /// pumps that thread's messages while a job is awaited.
    /// </summary>
    static class Ui
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static Ui()
        {
            var t = new Thread(() => { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA); t.Start();
        }
        public static void Run(Action body)
        {
            Exception error = null; var done = new ManualResetEventSlim();
            work.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            if (!done.Wait(TimeSpan.FromMinutes(5))) throw new TimeoutException("test body did not finish");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
        public static void Pump(Func<bool> until, double seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!until()) { if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached in " + seconds + " s"); Application.DoEvents(); Thread.Sleep(10); }
        }
        /// <summary>The checkout's root, which holds stubs/.</summary>
        public static string Repo
        {
            get { var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent; return d.FullName; }
        }
        public static string Temp()
        {
            var d = Path.Combine(Path.GetTempPath(), "PalworldHostTests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d;
        }
        public const string Defaults = "[/Script/Pal.PalGameWorldSettings]\r\nOptionSettings=(ServerName=\"Default Palworld Server\",ServerPlayerMaxNum=32,ExpRate=1.000000,AdminPassword=\"secret\",RESTAPIEnabled=False,RESTAPIPort=8212,LogFormatType=Text)\r\n";
        /// <summary>A server folder as SteamCMD leaves it: PalServer.exe and the default settings.</summary>
        public static string Server(string parent)
        {
            var root = Path.Combine(parent, "PalServer"); Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "DefaultPalWorldSettings.ini"), Defaults);
            return root;
        }
        /// <summary>Runs the built program with arguments, as a user starts it, in a copy of its folder.</summary>
        public static int Exe(string dir, string args, int seconds = 120)
        {
            var exe = Path.Combine(dir, "PalworldHost.exe");
            if (!File.Exists(exe)) File.Copy(typeof(MainForm).Assembly.Location, exe);
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { WorkingDirectory = dir, UseShellExecute = false }))
            {
                if (!p.WaitForExit(seconds * 1000)) { p.Kill(); throw new TimeoutException(args); }
                return p.ExitCode;
            }
        }
    }

    /// <summary>
    /// The program's own MainForm, built by its constructor in a fresh home folder and shown. Message
    /// boxes are recorded and answered with <see cref="Answer"/>; folder and file pickers return
    /// <see cref="Pick"/>, or are cancelled when it is null.
    /// </summary>
    sealed class App : IDisposable
    {
        public readonly string Home; public readonly MainForm Form;
        public readonly List<string> Messages = new List<string>();
        public DialogResult Answer = DialogResult.Yes; public string Pick;
        readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        public App(string home = null)
        {
            Home = home ?? Ui.Temp();
            Environment.SetEnvironmentVariable("PALHOST_STUB_LOG", Path.Combine(Home, "stub-calls.log"));
            closer.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) if (f != Form) Answer_(f); };
            closer.Start();
            Form = new MainForm(Home); Form.Show(); Ui.Pump(() => Form.Visible); Settle(300);
        }
        void Answer_(Form f)
        {
            var text = f.GetType().GetField("msgbox_text", Any);
            if (text != null) { Messages.Add((string)text.GetValue(f)); f.DialogResult = Answer; return; }
            var owner = f.GetType().GetField("owner", Any)?.GetValue(f);
            if (Pick != null && owner is FolderBrowserDialog) ((FolderBrowserDialog)owner).SelectedPath = Pick;
            else if (Pick != null && owner is FileDialog)
            {
                f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = Pick;
                ((Button)Find(f, "Open")).PerformClick(); return;
            }
            f.DialogResult = Pick != null ? DialogResult.OK : DialogResult.Cancel;
        }
        public void Settle(int ms) { var end = DateTime.UtcNow.AddMilliseconds(ms); Ui.Pump(() => DateTime.UtcNow > end); }
        public T F<T>(string name) { return (T)typeof(MainForm).GetField(name, Any).GetValue(Form); }
        public void Set(string name, object value) { typeof(MainForm).GetField(name, Any).SetValue(Form, value); }
        public Options Opt { get { return F<Options>("opt"); } }
        public string LogText { get { return F<RichTextBox>("log").Text; } }
        /// <summary>What the explorer, notepad and netsh stand-ins were asked, a call a line.</summary>
        public string StubCalls { get { var f = Path.Combine(Home, "stub-calls.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }
        /// <summary>Puts the SteamCMD stand-in into the SteamCMD folder the way a user does: a link named steamcmd.exe.</summary>
        public void LinkSteamCmd()
        {
            Directory.CreateDirectory(Opt.Steam);
            Process.Start("ln", "-s \"" + Path.Combine(Ui.Repo, "stubs", "steamcmd", "steamcmd.exe") + "\" \"" + Path.Combine(Opt.Steam, "steamcmd.exe") + "\"").WaitForExit();
        }
        /// <summary>Calls a parameterless member of the form, such as its process scan.</summary>
        public object Call(string name) { return typeof(MainForm).GetMethod(name, Any, null, Type.EmptyTypes, null).Invoke(Form, null); }
        public Control Find(string text) { return Find(Form, text) ?? throw new ArgumentException("no control " + text); }
        static Control Find(Control c, string text)
        {
            foreach (Control x in c.Controls) { if (x.Text == text) return x; var y = Find(x, text); if (y != null) return y; }
            return null;
        }
        /// <summary>Clicks a button as a user does, whatever tab holds it, and waits for its action to end.</summary>
        public void Click(string text, double seconds = 120) { Press(text); Ui.Pump(() => !F<bool>("busy"), seconds); Settle(50); }
        /// <summary>Clicks without waiting for the action to end.</summary>
        public void Press(string text) { typeof(Control).GetMethod("OnClick", Any).Invoke(Find(text), new object[] { EventArgs.Empty }); }
        public void Dispose()
        {
            closer.Stop(); Set("dirty", false); Set("rawDirty", false); Form.Dispose();
            foreach (var p in Process.GetProcesses()) using (p)
                try { if (p.ProcessName.StartsWith("PalServer") && p.MainModule.FileName.StartsWith(Home)) { p.Kill(); p.WaitForExit(5000); } } catch (Exception) { }
        }
    }
}
