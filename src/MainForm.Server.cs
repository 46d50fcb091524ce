/*
 * Handles the server side of the main form: installing or updating the server through SteamCMD,
 * building the launch command line, running helper processes with their output logged, and calling
 * the local REST admin API. UserAction wraps each async operation in a click handler that uses the
 * shared busy flag and disables the action area and tabs, so operations never overlap. Failures
 * are reported through Log and a message box. StartServer requires a stopped server and saves the
 * settings before launching. Api re-reads the settings file on every call instead of using the
 * in-memory ini.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PalworldHost {
    public partial class MainForm : Form {
        async Task Restart() { await Stop(); await StartServer(); }
        EventHandler UserAction(string title, Func<Task> fn) {
            return async (s, e) => {
                // The busy check and flag run synchronously on the UI thread before any await, so
                // a second click during an operation is ignored without any message.
                if (busy) return; busy = true; BeginTransfer(); actions.Enabled = tabs.Enabled = false; status.Text = "正在处理：" + title;
                try { await fn(); }
                catch (OperationCanceledException) { Log("操作已取消。"); }
                catch (Exception ex) { Log("操作未完成：" + ex.Message); MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { EndTransfer(); busy = false; actions.Enabled = tabs.Enabled = true; }
            };
        }
        DataGridViewCellFormattingEventHandler FormatConfigSecrets(CheckBox show) {
            return (s, e) => {
                // Masks only display columns 3 and 4 of rows whose column-2 key contains
                // "Password" (case-insensitive). Empty values stay blank so a missing password
                // remains visible. Setting e.Value here changes only what is drawn, not the stored
                // cell value.
                if (e.RowIndex >= 0 && (e.ColumnIndex == 3 || e.ColumnIndex == 4) && !show.Checked && Convert.ToString(grid.Rows[e.RowIndex].Cells[2].Value).IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0 && !string.IsNullOrEmpty(Convert.ToString(e.Value))) { e.Value = "••••••••"; e.FormattingApplied = true; }
            };
        }
        async Task Players() { MessageBox.Show(await Api("players"), "在线玩家"); }

        async Task<int> Run(string file, string args, string dir, bool elevate = false) {
            // An elevated "runas" launch requires shell execute, which cannot redirect streams, so
            // output is captured and logged only for non-elevated runs.
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = elevate, CreateNoWindow = !elevate };
            if (elevate) { info.Verb = "runas"; info.WindowStyle = ProcessWindowStyle.Hidden; }
            else { info.RedirectStandardOutput = true; info.RedirectStandardError = true; }
            var process = new Process { StartInfo = info };
            try {
                if (!elevate) { process.OutputDataReceived += (s, e) => { if (e.Data != null) Log(e.Data); }; process.ErrorDataReceived += (s, e) => { if (e.Data != null) Log(e.Data); }; }
                process.Start(); if (!elevate) { process.BeginOutputReadLine(); process.BeginErrorReadLine(); }
                // The blocking WaitForExit runs on a thread-pool thread to keep the UI responsive.
                // The exit code is returned unchecked, leaving the caller to judge success.
                await Task.Run(() => process.WaitForExit());
                return process.ExitCode;
            } finally { process.Dispose(); }
        }
        async Task Download(string url, string file) {
            await Transfer.Download(url, file, Log, Token, 900, 5, long.MaxValue, false);
        }
        async Task InstallGame() {
            // An existing save folder is backed up before SteamCMD can touch the install
            // directory.
            tabs.SelectedIndex = 5; CheckPaths(); RequireStopped(); if (dirty) Save();
            if (Directory.Exists(Path.Combine(opt.Root, "Pal\\Saved"))) await Backup();
            Directory.CreateDirectory(opt.Root);
            await EnsureSteamCmd();
            await Transfer.Retry("安装 / 更新帕鲁服务端", async attempt => {
                string output = await Transfer.Steam(Path.Combine(opt.Steam, "steamcmd.exe"), "+force_install_dir " + Q(opt.Root) + " +login anonymous +app_update 2394010 validate +quit", opt.Steam, false, Log, Token, 120, 8);
                // An attempt counts as passed only if the output shows the success line and both
                // the server executable and the default settings file exist; otherwise the
                // IOException fails the attempt.
                if (!Regex.IsMatch(output, "Success!\\s*App\\s*'2394010'", RegexOptions.IgnoreCase) || !File.Exists(Path.Combine(opt.Root, "PalServer.exe")) || !File.Exists(Path.Combine(opt.Root, "DefaultPalWorldSettings.ini"))) throw new IOException("SteamCMD 未确认服务端安装完整，请检查运行日志。");
            }, Log, Token, 3, 5);
            LoadConfig(); Log("服务端安装检查通过。请修改配置并配置安全关服。");
        }
        async Task StartServer() {
            CheckPaths(); RequireStopped(); ValidateModsForStart();
            if (ini == null) LoadConfig(); Save();
            if (!File.Exists(Path.Combine(opt.Root, "PalServer.exe"))) throw new Exception("请先安装服务端。");
            // Only UDP listeners on the game port are checked; a TCP listener on the same number
            // does not block the start.
            if (IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(ep => ep.Port == opt.Port)) throw new Exception("游戏 UDP 端口已占用，请修改端口或检查其他进程。");
            string args = "-port=" + opt.Port + " -players=" + opt.Players;
            string logFormat = Ini.Display(ini.Get("LogFormatType", "Text"));
            // The comparison is case-sensitive: "json" is rejected, while "Json" becomes
            // "-logformat=json".
            if (logFormat != "Text" && logFormat != "Json") throw new Exception("LogFormatType 只能是 Text 或 Json。");
            args += " -logformat=" + logFormat.ToLowerInvariant();
            if (opt.PublicLobby) {
                args += " -publiclobby";
                string publicIP = Ini.Display(ini.Get("PublicIP", ""));
                if (!string.IsNullOrEmpty(publicIP)) {
                    IPAddress ignored;
                    if (!IPAddress.TryParse(publicIP, out ignored)) throw new Exception("PublicIP 不是有效 IP 地址。");
                    args += " -publicip=" + publicIP;
                }
                // With PublicPort missing, the game port is used, so a game port of 8211 yields
                // "-publicport=8211". Values outside 1–65535 or non-numeric values stop the
                // launch.
                int pubPort; if (!int.TryParse(ini.Get("PublicPort", opt.Port.ToString()), out pubPort) || pubPort < 1 || pubPort > 65535) throw new Exception("PublicPort 无效。"); args += " -publicport=" + pubPort;
            }
            if (opt.EnableGameDataApi) args += " -enable-gamedata-api";
            if (opt.LegacyPerfArgs) args += " -useperfthreads -NoAsyncLoadingThread -UseMultithreadForDS";
            // A worker-thread count is accepted only together with the legacy performance
            // arguments.
            if (opt.WorkerThreads > 0) { if (!opt.LegacyPerfArgs) throw new Exception("指定工作线程数时请启用旧版多线程性能参数。"); args += " -NumberOfWorkerThreadsServer=" + opt.WorkerThreads; }
            var startInfo = new ProcessStartInfo(Path.Combine(opt.Root, "PalServer.exe"), args) { WorkingDirectory = opt.Root, UseShellExecute = false, CreateNoWindow = true };
            // The launcher handle is released at once and only its PID is logged. After the
            // 3.5-second wait, the running server is found through Servers(), and an empty list is
            // treated as a crash on start.
            using (var started = Process.Start(startInfo)) Log("已创建启动进程 PID " + started.Id + "；等待服务端进程……");
            await Task.Delay(3500);
            var processes = Servers();
            if (processes.Count == 0) throw new Exception("服务端启动后已退出。请检查游戏日志与 VC++ 运行库。");
            foreach (var process in processes) process.Dispose();
            Log("服务端进程运行中；请通过游戏客户端验证连接。");
        }

        async Task<string> Api(string endpoint, string body = null) {
            if (!File.Exists(SettingsPath)) throw new Exception("配置文件不存在。");
            Ini api = Ini.Parse(File.ReadAllText(SettingsPath));
            // Only the value "True" (case-insensitive) enables API calls; a missing key counts as
            // disabled.
            if (!api.Get("RESTAPIEnabled", "").Equals("True", StringComparison.OrdinalIgnoreCase)) throw new Exception("尚未启用 REST API。请先配置安全关服并重启服务端。");
            int port; if (!int.TryParse(api.Get("RESTAPIPort", "8212"), out port) || port < 1 || port > 65535) throw new Exception("管理接口端口无效。");
            string password = Ini.Display(api.Get("AdminPassword", "")); if (string.IsNullOrEmpty(password)) throw new Exception("管理员密码为空。");
            // Setting the proxy to null sends the request straight to loopback, bypassing any
            // system proxy.
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/v1/api/" + endpoint); req.Proxy = null;
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            req.Method = body == null ? "GET" : "POST";
            // The credentials are the fixed user "admin" plus the decoded AdminPassword, UTF-8
            // encoded and Base64-encoded as "admin:password".
            req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + password));
            // The blocking request and response calls run off the UI thread, each limited by the
            // 10-second timeouts. A non-success HTTP status makes GetResponse throw, and the
            // exception reaches UserAction's handler.
            return await Task.Run(() => {
                if (body != null) { byte[] payload = Encoding.UTF8.GetBytes(body); req.ContentType = "application/json"; req.ContentLength = payload.Length; using (var stream = req.GetRequestStream()) stream.Write(payload, 0, payload.Length); }
                using (var response = req.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) { string result = reader.ReadToEnd(); Log("管理请求成功：" + endpoint); return result; }
            });
        }
    }
}
