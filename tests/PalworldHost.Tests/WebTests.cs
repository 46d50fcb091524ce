/*
 * Runs the manager against a local web server script, shared by the test class through
 * IClassFixture. The tests cover workshop search with paging, item details, workshop downloads
 * through SteamCMD, and the automatic signed update check. WebSite starts python3 with server.py
 * and the path of the assembly holding MainForm, then waits for the script's first output line,
 * and kills it on dispose. PublicKey reads the key the script keeps under stubs/web/state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PalworldHost.Tests
{
    /// <summary>The web stand-in (stubs/web/server.py), serving this build as the update; stubs/web/setup must have run.</summary>
    public sealed class WebSite : IDisposable
    {
        /// <summary>
        /// Standard output is redirected so the constructor can read the ready line.
        /// </summary>
        readonly Process server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Ui.Repo, "stubs", "web", "server.py") + "\" --exe \"" + typeof(MainForm).Assembly.Location + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        /// <summary>
        /// ReadLine blocks until the script prints, and any other first line fails the fixture.
        /// </summary>
        public WebSite() { Assert.StartsWith("serving on", server.StandardOutput.ReadLine()); }
        public string PublicKey { get { return File.ReadAllText(Path.Combine(Ui.Repo, "stubs", "web", "state", "update-public.xml")); } }
        /// <summary>
        /// The script is killed and awaited before disposal, so its port and files are free once
        /// the class is done.
        /// </summary>
        public void Dispose() { server.Kill(); server.WaitForExit(); server.Dispose(); }
    }

    public class WebTests : IClassFixture<WebSite>
    {
        readonly WebSite site;
        public WebTests(WebSite site) { this.site = site; }

        [Fact] // J21
        public void SearchFillsTheGridPageByPageAndSelectingFillsTheId()
        {
            Ui.Run(() => { using (var app = new App()) {
                app.Click("搜索"); Assert.Contains("请输入搜索内容。", app.Messages);
                var grid = app.F<DataGridView>("onlineMods"); var label = app.F<Label>("searchPageLabel");
                // Column 1 holds the workshop id; the ids of all rows are joined with commas.
                Func<string> ids = () => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
                app.F<TextBox>("modQuery").Text = "a"; app.Click("搜索");
                // Query a returns two items on page one and one on page two.
                Assert.Equal("3001001,3001002", ids()); Assert.Equal("第 1 页", label.Text);
                // Column 0 shows the title and the author on two lines.
                Assert.Equal("Base Library\nStub Author", grid.Rows[0].Cells[0].Value);
                app.Click("下一页"); Assert.Equal("3001003", ids()); Assert.Equal("第 2 页", label.Text);
                app.Click("上一页"); Assert.Equal("3001001,3001002", ids());
                grid.ClearSelection(); grid.Rows[1].Selected = true;
                // Selecting a row copies its id into workshopInput.
                Assert.Equal("3001002", app.F<TextBox>("workshopInput").Text);
            } });
        }

        [Fact] // J22
        public void DetailsShowTheItemAndRefuseAnUnknownOne()
        {
            Ui.Run(() => { using (var app = new App()) {
                // A full Steam link is accepted, and the details show title, id and description.
                app.F<TextBox>("workshopInput").Text = "https://steamcommunity.com/sharedfiles/filedetails/?id=3001002"; app.Click("查看详情");
                Assert.Equal("Feature Pack\n创意工坊 ID：3001002\n说明：Feature Pack 1.0.0：服务端模组。", app.F<RichTextBox>("modDetail").Text);
                app.F<TextBox>("workshopInput").Text = "999999"; app.Click("查看详情");
                Assert.Contains("模组不存在、已隐藏或无权访问。", app.Messages);
            } });
        }

        [Fact] // J23
        public void DownloadImportsThroughSteamCmdAndEnablesWithDependencies()
        {
            Ui.Run(() => { using (var app = new App()) {
                app.LinkSteamCmd(); var input = app.F<TextBox>("workshopInput");
                input.Text = "3001003"; app.Click("仅下载 / 更新");
                // 3001003 declares no server support, so it stays in the SteamCMD cache without
                // being installed.
                Assert.Contains("模组下载完成，但作者没有声明服务端支持。文件保留在 SteamCMD 缓存，未安装 / 启用。", app.Messages);
                input.Text = "3001001"; app.Click("仅下载 / 更新");
                input.Text = "3001002"; app.Click("下载并启用");
                // Enabling 3001002 also enables its dependency, listed as StubBase before
                // StubFeature.
                Assert.EndsWith("bGlobalEnableMod=true\r\nActiveModList=StubBase\r\nActiveModList=StubFeature", File.ReadAllText(Path.Combine(app.Opt.Root, "Mods", "PalModSettings.ini")));
                // .palhost-source.json in the installed folder records the workshop id.
                Assert.Contains("3001002", File.ReadAllText(Path.Combine(app.Opt.Root, "Mods", "Workshop", "StubFeature", ".palhost-source.json")));
                // No StubClient folder appears in Workshop.
                Assert.False(Directory.Exists(Path.Combine(app.Opt.Root, "Mods", "Workshop", "StubClient")));
            } });
        }

        [Fact] // J28
        public void AutoCheckFindsTheSignedUpdateAndInstallHandsOverToTheUpdater()
        {
            var home = Ui.Temp();
            // The fresh home trusts the site's public key before App starts, so the startup check
            // can verify the update.
            File.WriteAllText(Path.Combine(home, "update-settings.json"), UpdateProtocol.Json().Serialize(new UpdateSettings { Url = "https://localhost", PublicKey = site.PublicKey }));
            Ui.Run(() => { using (var app = new App(home)) {
                // The check runs without a click; the test waits for the info box to name version
                // 1.2.121.
                Ui.Pump(() => app.F<TextBox>("updateInfo").Text.StartsWith("发现版本 1.2.121（构建 121）"), 30);
                // The timer interval is 6 × 60 × 60 × 1000 = 21,600,000 ms, which is six hours.
                Assert.Equal(6 * 60 * 60 * 1000, app.F<System.Windows.Forms.Timer>("timer").Interval);
                app.Click("下载并安装更新");
                Assert.Contains("将下载更新并重启管理器。服务器必须保持关闭，是否继续？", app.Messages);
                // Accepting the prompt hides the form once the updater takes over.
                Ui.Pump(() => !app.Form.Visible, 10);
                // Exactly one plan.json in the temp folder must name this test's home.
                var plan = Directory.GetFiles(Path.GetTempPath(), "plan.json", SearchOption.AllDirectories).Select(p => new { p, plan = UpdateProtocol.Json().Deserialize<UpdatePlan>(File.ReadAllText(p)) }).Single(x => x.plan.Home == home);
                var dir = Path.GetDirectoryName(plan.p);
                // The verified copy equals this build's assembly, which the site served as the
                // update.
                Assert.Equal(File.ReadAllBytes(typeof(MainForm).Assembly.Location), File.ReadAllBytes(Path.Combine(dir, "verified", "PalworldHost.exe")));
                Assert.Equal(File.ReadAllText(plan.plan.Envelope), app.F<string>("availableEnvelope"));
                // The plan's package and PalworldUpdate.exe are both in place beside the plan.
                Assert.True(File.Exists(plan.plan.Package) && File.Exists(Path.Combine(dir, "PalworldUpdate.exe")));
            } });
        }
    }
}
