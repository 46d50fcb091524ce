/*
 * Tests the main window and the program's two test modes. The window tests open an app instance,
 * drive its controls and private flags, and check what it shows, saves and asks. Each app instance
 * is disposed when its block ends. The mode tests run the executable with a flag in a fresh
 * directory, then check the exit code and the result file it writes.
 */
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace PalworldHost.Tests
{
    public class WindowTests
    {
        [Fact] // J1
        public void MainWindowOpensWithTenTabsAndPollsTheServerState()
        {
            Ui.Run(() => { using (var app = new App()) {
                Assert.Equal(10, app.F<TabControl>("tabs").TabPages.Count);
                Ui.Pump(() => app.F<Label>("status").Text.StartsWith("● 服务端未运行"), 10);
                // Other programs' processes that end in the middle of a scan are skipped, not reported as unreadable.
                bool done = false; var churn = new System.Threading.Thread(() => { while (!done) using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("true") { UseShellExecute = false })) p.WaitForExit(); });
                // A second thread keeps starting and waiting on short-lived processes while
                // Servers is called 50 times, and every call must return an empty list. The
                // finally block stops that loop and joins the thread, so it ends even when an
                // assertion fails.
                churn.Start(); try { for (int i = 0; i < 50; i++) Assert.Empty((System.Collections.IList)app.Call("Servers")); } finally { done = true; churn.Join(); }
            } });
        }

        [Fact] // J5
        public void ChosenDirectoriesAreNormalisedSavedAndLoaded()
        {
            Ui.Run(() => { using (var app = new App()) {
                var server = Ui.Server(app.Home); var root = app.F<TextBox>("rootBox");
                app.Pick = server; app.Click("选择已有服务端");
                Assert.Equal(server, root.Text);
                // A trailing slash is added on purpose, and applying must store the root without
                // it.
                root.Text = server + "/"; app.Click("应用目录");
                Assert.Equal(server, app.Opt.Root);
                Assert.Equal(server, new JavaScriptSerializer().Deserialize<Options>(File.ReadAllText(Path.Combine(app.Home, "tool-settings.json"))).Root);
                Assert.Equal(7, app.F<DataGridView>("grid").Rows.Count);
                // Using the server directory for SteamCMD must be refused with a message, and the
                // Steam option must stay unchanged.
                app.F<TextBox>("steamBox").Text = server; app.Click("应用目录");
                Assert.Contains("SteamCMD 和服务端必须使用不同目录。", app.Messages);
                Assert.NotEqual(server, app.Opt.Steam);
            } });
        }

        [Fact] // J29
        public void ClosingAsksAboutUnsavedEditsAndRunningActions()
        {
            Ui.Run(() => { using (var app = new App()) {
                // With unsaved edits and a No answer, the close is cancelled and the window stays
                // visible.
                app.Set("dirty", true); app.Answer = DialogResult.No; app.Form.Close();
                Assert.True(app.Form.Visible); Assert.Contains("放弃尚未保存的修改？", app.Messages);
                app.Set("busy", true); app.Form.Close();
                Assert.True(app.Form.Visible); Assert.Contains("当前操作尚未完成，请等待结束。", app.Messages);
                // The dirty flag is still set, so the confirmation is shown again, and a Yes
                // answer lets the window close.
                app.Set("busy", false); app.Answer = DialogResult.Yes; app.Form.Close();
                Assert.False(app.Form.Visible);
            } });
        }

        [Fact] // J2
        public void SelfTestModeExitsZeroAndListsPassLines()
        {
            var dir = Ui.Temp();
            Assert.Equal(0, Ui.Exe(dir, "--self-test"));
            Assert.Contains("PASS concurrent external edits rejected", File.ReadAllText(Path.Combine(dir, "自测结果.txt")));
        }

        [Fact] // J3
        public void ModTestModeExitsZeroAndWritesItsResults()
        {
            var dir = Ui.Temp();
            Assert.Equal(0, Ui.Exe(dir, "--mod-test"));
            Assert.Contains("PASS automatic dependency activation and topological order", File.ReadAllText(Path.Combine(dir, "模组与重试测试.txt")));
            // A passing run must not leave the failure file behind.
            Assert.False(File.Exists(Path.Combine(dir, "模组自测失败.txt")));
        }
    }
}
