/*
 * Drives the server jobs end to end through the App harness: link SteamCMD, install, configure
 * REST, start, save, restart and stop. Results are read from the log text, the recorded stub
 * calls, files under app.Opt.Root and app.Home, and message-box texts. Installed and Running build
 * on each other, so tests can begin from an installed or a running server. ServerCount reads the
 * manager's private Servers list through app.Call and disposes each Process it returns. Order
 * inside the tests matters: REST calls only work after safe shutdown has been set up, and a
 * running server blocks backups and closing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace PalworldHost.Tests
{
    /// <summary>Jobs that reach SteamCMD, the game server and Windows' tools, through their stand-ins in stubs/.</summary>
    public class ServerTests
    {
        static App Installed()
        {
            // SteamCMD must be linked before the install click; if PalServer.exe is missing, the
            // assert prints the log text.
            var app = new App(); app.LinkSteamCmd(); app.Click("安装 / 更新服务端");
            Assert.True(File.Exists(Path.Combine(app.Opt.Root, "PalServer.exe")), app.LogText);
            return app;
        }
        /// <summary>Configures safe shutdown and starts the server with 一键开服, as the 首页 steps say.</summary>
        static App Running()
        {
            // Safe shutdown is configured before the start click, so the server starts with REST
            // already enabled in its settings.
            var app = Installed(); app.Click("配置安全关服"); app.Click("一键开服");
            Assert.Contains("服务端进程运行中；请通过游戏客户端验证连接。", app.LogText);
            return app;
        }
        static string Settings(App app) { return File.ReadAllText(Path.Combine(app.Opt.Root, "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini")); }
        static string GameLog(App app) { return File.ReadAllText(Path.Combine(app.Opt.Root, "Pal", "Saved", "Logs", "Pal.log")); }
        /// <summary>
        /// Each Process in the list is disposed here, so only the count leaves the helper.
        /// </summary>
        static int ServerCount(App app) { var l = (System.Collections.Generic.List<System.Diagnostics.Process>)app.Call("Servers"); l.ForEach(p => p.Dispose()); return l.Count; }

        [Fact] // J6
        public void InstallBacksUpSavesThenInstallsThroughSteamCmdAndLoadsTheConfig()
        {
            Ui.Run(() => { using (var app = new App()) {
                app.LinkSteamCmd();
                // A world save placed before the install must turn up inside the Palworld_*.zip
                // backup at its path relative to the server root.
                var world = Path.Combine(app.Opt.Root, "Pal", "Saved", "SaveGames", "0", "W"); Directory.CreateDirectory(world);
                File.WriteAllText(Path.Combine(world, "Level.sav"), "old world");
                app.Click("安装 / 更新服务端");
                Assert.Contains("Success! App '2394010' fully installed.", app.LogText);
                using (var z = ZipFile.OpenRead(Directory.GetFiles(Path.Combine(app.Home, "Backups"), "Palworld_*.zip").Single()))
                    Assert.NotNull(z.GetEntry("Pal/Saved/SaveGames/0/W/Level.sav"));
                // Column 2 of the settings grid holds the ini key, so a ServerName row shows the
                // config was loaded after install.
                Assert.Contains(app.F<DataGridView>("grid").Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[2].Value == "ServerName");
                // The plain install also runs the server's VC++ installer once, marking it under a Saved folder it may have to create.
                var redist = Path.Combine(app.Opt.Root, "Redist", "VC_redist.x64.exe"); Directory.CreateDirectory(Path.GetDirectoryName(redist));
                // The installer at the server's Redist path is a shell script made executable with
                // chmod, so running it succeeds and exits 0.
                File.WriteAllText(redist, "#!/bin/sh\nexit 0\n"); System.Diagnostics.Process.Start("chmod", "+x \"" + redist + "\"").WaitForExit();
                // Install is called directly, and Ui.Pump keeps the message loop going, with a
                // limit of 60, until the task completes; GetResult rethrows any failure.
                var install = (System.Threading.Tasks.Task)app.Call("Install"); Ui.Pump(() => install.IsCompleted, 60); install.GetAwaiter().GetResult();
                Assert.True(File.Exists(Path.Combine(app.Opt.Root, "Saved", "palworldhost-vcredist.done")));
            } });
        }

        [Fact] // J7
        public void FolderButtonsCreateTheFolderAndHandItToExplorer()
        {
            Ui.Run(() => { using (var app = new App()) {
                var buttons = new[] { "打开服务端目录", "打开备份目录", "打开存档目录", "打开游戏日志目录", "打开工具日志目录", "打开模组目录", "打开模组备份" };
                foreach (var b in buttons) app.Click(b);
                // Seven buttons give seven explorer.exe calls, and the first call opens the server
                // root.
                Assert.Equal(7, app.StubCalls.Split('\n').Count(l => l.StartsWith("explorer.exe ")));
                Assert.StartsWith("explorer.exe " + app.Opt.Root + "\n", app.StubCalls);
                // None of these folders existed beforehand, so each button must create its folder
                // before handing it over.
                foreach (var d in new[] { "Backups", "Logs", "ModBackups", "PalServer/Pal/Saved/SaveGames", "PalServer/Pal/Saved/Logs", "PalServer/Mods/Workshop" })
                    Assert.True(Directory.Exists(Path.Combine(app.Home, d)), d);
            } });
        }

        [Fact] // J12
        public void SafeShutdownSetupEnablesRestKeepsAnExistingPasswordAndBlocksThePort()
        {
            Ui.Run(() => { using (var app = Installed()) {
                app.Click("配置安全关服");
                // The generated admin password is 32 lowercase hex characters, written in quotes
                // into the ini.
                var password = Regex.Match(Settings(app), "AdminPassword=\"([0-9a-f]{32})\"").Groups[1].Value;
                Assert.NotEmpty(password); Assert.Contains("RESTAPIEnabled=True", Settings(app));
                // The REST port 8212 gets an inbound block rule on every firewall profile.
                Assert.Contains("netsh.exe advfirewall firewall add rule name=PalworldHost REST BLOCK TCP 8212 dir=in action=block protocol=TCP localport=8212 profile=any", app.StubCalls);
                // Running the setup again must keep the first password instead of generating a new
                // one.
                app.Click("配置安全关服");
                Assert.Contains("AdminPassword=\"" + password + "\"", Settings(app));
            } });
        }

        [Fact] // J13
        public void SaveWorldAndPlayersReachTheRunningServerWithItsPassword()
        {
            Ui.Run(() => { using (var app = Installed()) {
                // The saved settings do not yet enable REST, so saving the world is refused with a
                // message.
                app.Click("保存设置"); app.Click("立即保存世界");
                Assert.Contains("尚未启用 REST API。请先配置安全关服并重启服务端。", app.Messages);
                app.Click("配置安全关服"); app.Click("一键开服");
                app.Click("立即保存世界");
                // Asking to save makes the running server write Level.sav under a fixed world
                // folder.
                Assert.True(File.Exists(Path.Combine(app.Opt.Root, "Pal", "Saved", "SaveGames", "0", "0123456789ABCDEF", "Level.sav")));
                app.Click("查询在线玩家");
                Assert.Contains("{\"players\": []}", app.Messages);
                var settings = Path.Combine(app.Opt.Root, "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini");
                // The password in the ini is replaced, so the next player query gets a 401 answer.
                File.WriteAllText(settings, Regex.Replace(Settings(app), "AdminPassword=\"\\w+\"", "AdminPassword=\"wrong\""));
                app.Click("查询在线玩家");
                Assert.Contains(app.Messages, m => m.Contains("401"));
            } });
        }

        [Fact] // J14 and J20's arguments, with J11 and J29 refusing while the server runs
        public void OneClickStartInstallsAndStartsTheServerWithTheChosenArguments()
        {
            Ui.Run(() => { using (var app = new App()) {
                app.LinkSteamCmd();
                // Random.Next excludes its upper bound, so the port falls in 20000 to 29999.
                var port = new Random().Next(20000, 30000);
                app.F<NumericUpDown>("port").Value = port;
                app.F<CheckBox>("lobby").Checked = true; app.F<CheckBox>("gameApi").Checked = true; app.F<CheckBox>("legacy").Checked = true; app.F<NumericUpDown>("workers").Value = 4;
                app.Click("一键开服");
                // The expected order is port, players, log format, lobby flags with the public
                // port, the game-data API flag, then the legacy performance flags ending with the
                // worker count.
                Assert.Contains("Started with arguments: -port=" + port + " -players=32 -logformat=text -publiclobby -publicport=8211 -enable-gamedata-api -useperfthreads -NoAsyncLoadingThread -UseMultithreadForDS -NumberOfWorkerThreadsServer=4", GameLog(app));
                // The status label updates a little later, so the test waits for it before testing
                // the refusals.
                Ui.Pump(() => app.F<Label>("status").Text.StartsWith("● 服务端进程运行中"), 10);
                app.Click("创建完整备份 ZIP");
                Assert.Contains("请先安全停服，再进行更新、备份或配置修改。", app.Messages);
                // The close prompt is answered No while the server runs, so the form must stay
                // visible.
                app.Answer = DialogResult.No; app.Form.Close();
                Assert.True(app.Form.Visible); Assert.Contains("关闭管理器后服务端继续运行，确定关闭？", app.Messages);
            } });
        }

        [Fact] // J15
        public void RestartAndSafeStopSaveThenShutDownThroughRest()
        {
            Ui.Run(() => { using (var app = Running()) {
                app.Click("重启服务器");
                // Restart leaves exactly one server process.
                Assert.Equal(1, ServerCount(app));
                app.Click("安全停服");
                Assert.Equal(0, ServerCount(app));
                // Restart and safe stop each announce a 5 second shutdown and save the world
                // first, so both counts are two.
                Assert.Equal(2, Regex.Matches(GameLog(app), "Shutdown in 5 s: Server shutting down safely in 5 seconds.").Count);
                Assert.Equal(2, Regex.Matches(GameLog(app), "World saved").Count);
            } });
        }

        [Fact] // J16
        public void CancelButtonStopsARunningSteamCmdAndIsReleased()
        {
            Ui.Run(() => { using (var app = new App()) {
                app.LinkSteamCmd(); app.Press("安装 / 更新服务端");
                // The test waits for progress 10.00 in the log, so the cancel lands while SteamCMD
                // is still downloading.
                Ui.Pump(() => app.LogText.Contains("progress: 10.00"), 30);
                // busy is a private field read through F; the wait ends once the job has finished.
                app.Press("取消当前下载"); Ui.Pump(() => !app.F<bool>("busy"), 30);
                Assert.Contains("操作已取消。", app.LogText);
                Assert.False(app.F<Button>("cancelTransfer").Enabled);
                // After cancelling, the cancel button is disabled again and no PalServer.exe was
                // left behind.
                Assert.False(File.Exists(Path.Combine(app.Opt.Root, "PalServer.exe")));
            } });
        }

        [Fact] // J17
        public void NetworkTabListsUdpListenersAndAllowsTheGamePort()
        {
            Ui.Run(() => { using (var app = new App()) using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0))) {
                app.Click("刷新诊断");
                Assert.Contains("0.0.0.0:" + ((IPEndPoint)udp.Client.LocalEndPoint).Port, app.F<RichTextBox>("diag").Text);
                app.Click("放行游戏 UDP 端口");
                // The game port 8211 gets an inbound UDP allow rule on every profile.
                Assert.Contains("netsh.exe advfirewall firewall add rule name=PalworldHost GAME UDP 8211 dir=in action=allow protocol=UDP localport=8211 profile=any", app.StubCalls);
            } });
        }

        [Fact] // J18
        public void ActionsAreLoggedAndTheNewestGameLogOpensInNotepad()
        {
            Ui.Run(() => { using (var app = new App()) {
                app.Click("查看最新游戏日志");
                Assert.Contains("游戏尚未生成日志。", app.Messages);
                var logs = Path.Combine(app.Opt.Root, "Pal", "Saved", "Logs"); Directory.CreateDirectory(logs);
                File.WriteAllText(Path.Combine(logs, "new.log"), "new"); File.WriteAllText(Path.Combine(logs, "old.log"), "old");
                // old.log is backdated by an hour, so new.log is the newest by write time even
                // though it was written first.
                File.SetLastWriteTime(Path.Combine(logs, "old.log"), DateTime.Now.AddHours(-1));
                app.Click("查看最新游戏日志");
                // The recorded call starts with notepad.exe and ends with the path of new.log.
                Assert.EndsWith("new.log\n", app.StubCalls); Assert.StartsWith("notepad.exe ", app.StubCalls);
                Assert.Contains("操作未完成：游戏尚未生成日志。", app.LogText);
                // The earlier refusal is written both to the log tab and to Logs/manager.log under
                // home.
                Assert.Contains("操作未完成：游戏尚未生成日志。", File.ReadAllText(Path.Combine(app.Home, "Logs", "manager.log")));
            } });
        }

        [Fact] // J26
        public void ApplyModsValidatesAndBacksUpBeforeStarting()
        {
            Ui.Run(() => { using (var app = Installed()) {
                var workshop = Path.Combine(app.Opt.Root, "Mods", "Workshop"); var settings = Path.Combine(app.Opt.Root, "Mods", "PalModSettings.ini");
                ModPageTests.Mod(workshop, "BaseMod", true); ModPageTests.Mod(workshop, "Feature", true, "BaseMod");
                // Ghost is listed as active but is not installed, so applying must stop before any
                // server starts.
                File.WriteAllText(settings, "[PalModSettings]\r\nbGlobalEnableMod=true\r\nActiveModList=Feature\r\nActiveModList=Ghost");
                app.Click("应用并启动服务器");
                Assert.Contains(app.Messages, m => m.StartsWith("缺少依赖 / 模组：Ghost"));
                Assert.Equal(0, ServerCount(app));
                File.WriteAllText(settings, "[PalModSettings]\r\nbGlobalEnableMod=true\r\nActiveModList=Feature");
                app.Click("应用并启动服务器");
                Assert.Equal(1, ServerCount(app));
                // One ModBackups folder holds the settings file exactly as it was when the mods
                // were applied.
                Assert.Contains(Directory.GetDirectories(Path.Combine(app.Home, "ModBackups")), d => File.ReadAllText(Path.Combine(d, "PalModSettings.ini")).EndsWith("ActiveModList=Feature"));
            } });
        }
    }
}
