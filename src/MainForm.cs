/*
 * Builds the main window of a desktop tool that manages a game server installation. The
 * constructor picks a home directory, loads saved tool options from JSON and a tab-separated
 * metadata table from an embedded resource, then lays out a header, an action bar, a status strip
 * and a tab control whose pages the Build methods fill. The pages' buttons are created through the
 * Button helper, and Sync adapts synchronous work to the same Func<Task> shape. Shared flags tie
 * the pages together: loading suppresses change tracking during programmatic fills, dirty and
 * rawDirty mark unsaved edits that Discard asks about, and busy pauses the status poll and blocks
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PalworldHost
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Derived from home on each access, so both paths follow whichever directory the
        /// constructor chose.
        /// </summary>
        private string Backups { get { return Path.Combine(home, "Backups"); } }
        private string LogFile { get { return Path.Combine(home, "Logs", "manager.log"); } }
        /// <summary>
        /// A non-null testHome replaces the application base directory as home, so settings,
        /// backups and logs all resolve under it.
        /// </summary>
        public MainForm(string testHome = null)
        {
            home = testHome ?? AppDomain.CurrentDomain.BaseDirectory;
            // These are created before the settings file and the metadata resource are read below,
            // because both loads write into them.
            json = new JavaScriptSerializer(); meta = new Dictionary<string, string[]>(); updateCfg = new UpdateSettings();
            Text = "幻兽帕鲁 · 中文一键开服工具 1.2 | QX8080";
            Size = new Size(1160, 800); MinimumSize = new Size(980, 680);
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(241, 244, 248);
            AutoScaleMode = AutoScaleMode.Dpi;
            opt = new Options { Root = Path.Combine(home, "PalServer"), Steam = Path.Combine(home, "SteamCMD") };
            // When the settings file exists, its deserialized options replace the defaults
            // wholesale. On a read or parse failure, the defaults built on the previous line stay
            // in place and the user is told.
            try { if (File.Exists(ToolFile)) opt = json.Deserialize<Options>(File.ReadAllText(ToolFile)); }
            catch (Exception ex) { MessageBox.Show("工具设置读取失败，使用默认目录。\n" + ex.Message); }
            // Each resource line is split on tabs, and only lines with exactly four fields are
            // kept, keyed by the first field. A later line with the same key overwrites an earlier
            // one.
            using(Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("metadata.tsv")) using (StreamReader r = new StreamReader(s)) while(!r.EndOfStream){string[] a=r.ReadLine().Split('\t');if(a.Length==4)meta[a[0]]=a;}

            Panel header = new Panel { Dock = DockStyle.Top, Height = 98, BackColor = Color.FromArgb(24, 43, 57) };
            header.Controls.Add(new Label {
                Text = "PALWORLD  /  幻兽帕鲁服务器控制台", ForeColor = Color.White,
                Font = new Font(Font.FontFamily, 20, FontStyle.Bold), AutoSize = true, Location = new Point(24, 16)
            });
            header.Controls.Add(new Label {
                Text = "WINDOWS 专用服务器  ·  中文配置  ·  安全关服  ·  存档备份",
                ForeColor = Color.FromArgb(159, 204, 199), AutoSize = true, Location = new Point(27, 62)
            });

            actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 57, Padding = new Padding(15, 8, 0, 0), BackColor = Color.White };
            Button(actions, "一键开服", async () => await LaunchAll(), true);
            Button(actions, "安全停服", () => Stop());
            Button(actions, "重启服务器", async () => await Restart());
            Button(actions, "保存设置", () => { Save(); return Task.FromResult(0); });
            // Reload only proceeds when there are no unsaved edits or the user agrees to drop
            // them.
            Button(actions, "重新载入", () => { if (Discard()) LoadConfig(); return Task.FromResult(0); });
            status = new Label { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(18, 8, 0, 0), BackColor = Color.FromArgb(225, 235, 238), Text = "准备就绪" };
            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(15, 9) };
            body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
            body.Controls.Add(tabs);
            // WinForms docks controls in reverse order of addition. The header, added last,
            // therefore takes the top edge first, the action bar sits under it, the status strip
            // takes the bottom, and the body fills what remains.
            Controls.Add(body); Controls.Add(status); Controls.Add(actions); Controls.Add(header); InitCancel(header);

            // Page appends each new tab, so this call order is the left-to-right order of the
            // tabs.
            BuildHome(); BuildConfig(); BuildRaw(); BuildBackup(); BuildNetwork(); BuildLog(); BuildHelp(); BuildStartup(); BuildMods(); BuildUpdates();
            // Configuration loading waits until the window is visible. A failure there is written
            // to the log instead of escaping the constructor.
            Shown += delegate {
                try { LoadConfig(); Log("管理器已就绪。首次使用请安装服务端；已有服务端请选择其目录。"); }
                catch (Exception ex) { Log(ex.Message); }
            };
            // This is the Windows Forms timer, so each tick runs on the UI thread and can set
            // status.Text directly. It polls every 3000 ms.
            Timer poll = new Timer { Interval = 3000 };
            poll.Tick += delegate {
                // The poll is skipped while an operation is running, so it does not overwrite that
                // operation's status text.
                if (busy) return;
                try {
                    List<Process> s = Servers();
                    status.Text = s.Count > 0
                        ? "● 服务端进程运行中  |  " + s.Count + " 个进程  |  UDP " + opt.Port + "  |  请以实际联机确认可用"
                        : "● 服务端未运行  |  UDP " + opt.Port + "  |  " + (dirty ? "有未保存的修改" : "准备就绪");
                    // The Process objects from Servers are disposed after counting, so each tick
                    // releases its handles.
                    foreach (Process p in s) p.Dispose();
                }
                catch { status.Text = "无法核实进程状态，请使用相同用户权限运行"; }
            };
            poll.Start();
            // The checks run in this order: an update exit bypasses everything, a running
            // operation always cancels, unsaved edits need confirmation, and running servers need
            // a Yes. A failure to enumerate processes is swallowed, so it never blocks closing.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (updateExit) return;
                if (busy) { MessageBox.Show("当前操作尚未完成，请等待结束。", Text); e.Cancel = true; return; }
                if (!Discard()) { e.Cancel = true; return; }
                try { if (Servers().Count > 0 && MessageBox.Show("关闭管理器后服务端继续运行，确定关闭？", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) e.Cancel = true; }
                catch { }
            };
        }
        /// <summary>
        /// Pages scroll automatically, so the long vertical stacks built on them stay reachable in
        /// a small window.
        /// </summary>
        TabPage Page(string name) { TabPage p = new TabPage(name); p.BackColor = Color.White; p.Padding = new Padding(18); p.AutoScroll = true; tabs.TabPages.Add(p); return p; }
        FlowLayoutPanel Stack(Control p) { FlowLayoutPanel f = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(3) }; p.Controls.Add(f); return f; }
        /// <summary>
        /// A height of 0 in MaximumSize leaves the height free while capping the width, so long
        /// text wraps at 970 px. Sizes of 16 and above render bold, as the page titles do.
        /// </summary>
        void Label(Control p, string s, int size = 10) { p.Controls.Add(new Label { Text = s, AutoSize = true, MaximumSize = new Size(970, 0), Font = new Font(Font.FontFamily, size, size >= 16 ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(3, 5, 3, 12) }); }
        TextBox Field(Control p, string label, string value) { Label(p, label); TextBox t = new TextBox { Text = value, Width = 820, Margin = new Padding(3, 0, 3, 12) }; p.Controls.Add(t); return t; }
        FlowLayoutPanel Row(Control p) { FlowLayoutPanel r = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(980, 0), Margin = new Padding(0, 8, 0, 8) }; p.Controls.Add(r); return r; }
        /// <summary>
        /// A primary button gets the teal fill and white text. All others use the pale style.
        /// </summary>
        void Button(Control p, string title, Func<Task> fn, bool primary = false) {
            Button b = new Button {
                Text = title, AutoSize = true, Height = 34, MinimumSize = new Size(110, 34),
                FlatStyle = FlatStyle.Flat, Margin = new Padding(3, 3, 9, 3),
                BackColor = primary ? Color.FromArgb(29, 119, 108) : Color.FromArgb(239, 244, 246),
                ForeColor = primary ? Color.White : Color.FromArgb(28, 48, 60)
            };
            // Every button runs through UserAction, so async handlers and their failures share one path.
            b.FlatAppearance.BorderSize = 0; b.Click += UserAction(title, fn); p.Controls.Add(b);
        }
        /// <summary>
        /// Runs the action immediately on the calling thread and returns a completed task. Callers
        /// wrap it in an async lambda, so an exception thrown by the action surfaces as a faulted
        /// task rather than escaping the click handler directly.
        /// </summary>
        Task Sync(Action a) { a(); return Task.FromResult(0); }
        /// <summary>
        /// Returns true without prompting when nothing is dirty. Otherwise it returns true only
        /// when the user answers Yes to discarding.
        /// </summary>
        bool Discard() { return !dirty || MessageBox.Show("放弃尚未保存的修改？", Text, MessageBoxButtons.YesNo) == DialogResult.Yes; }
        /// <summary>
        /// While loading is set, programmatic value changes do not count as user edits.
        /// </summary>
        void Changed() { if (!loading) dirty = true; }

        void BuildHome()
        {
            FlowLayoutPanel p = Stack(Page("开服首页"));
            Label(p, "从一座小岛开始，建立你的帕鲁世界", 20);
            Label(p, "首次使用：选择目录 → 安装服务端 → 修改中文配置 → 配置安全关服 → 一键开服。\n帕鲁使用 Steam 匿名下载，无需填写账号或密码。", 10);
            rootBox = Field(p, "服务端目录（包含 PalServer.exe；更换目录后点击“应用目录”）", opt.Root);
            steamBox = Field(p, "SteamCMD 目录", opt.Steam);
            FlowLayoutPanel r = Row(p);
            Button(r, "选择已有服务端", async () => await Sync(delegate {
                // Picking a folder only changes the text box. Nothing takes effect until the
                // directories are applied, and CheckPaths enforces this elsewhere.
                using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "选择包含 PalServer.exe 的服务端目录", SelectedPath = opt.Root }) if (d.ShowDialog() == DialogResult.OK) rootBox.Text = d.SelectedPath;
            }));
            Button(r, "应用目录", async () => await Sync(delegate {
                // Unsaved edits must be resolved first, because LoadConfig below reloads the form
                // from the new directory.
                if (!Discard()) return;
                RequireStopped(); string root = Normalize(rootBox.Text), steam = Normalize(steamBox.Text);
                // The check ignores case, so "D:\Srv" and "d:\srv" are rejected as the same
                // directory. The options are saved before LoadConfig and RefreshMods run, so both
                // see the new root.
                if (root.Equals(steam, StringComparison.OrdinalIgnoreCase)) throw new Exception("SteamCMD 和服务端必须使用不同目录。"); opt.Root = root; opt.Steam = steam; SaveTool(); LoadConfig(); RefreshMods();
            }));
            FlowLayoutPanel r2 = Row(p); r2.Controls.Add(new Label { Text = "游戏端口 UDP", AutoSize = true, Margin = new Padding(3, 10, 8, 0) });
            // NumericUpDown throws when Value falls outside Minimum and Maximum, so the stored
            // port is clamped first: 0 becomes 1 and 70000 becomes 65535.
            port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = Math.Max(1, Math.Min(65535, opt.Port)), Width = 100 }; r2.Controls.Add(port);
            r2.Controls.Add(new Label { Text = "最大玩家数", AutoSize = true, Margin = new Padding(25, 10, 8, 0) });
            players = new NumericUpDown { Minimum = 1, Maximum = 1000, Value = Math.Max(1, Math.Min(1000, opt.Players)), Width = 100 }; r2.Controls.Add(players);
            lobby = new CheckBox { Text = "作为社区服务器公开", AutoSize = true, Checked = opt.PublicLobby, Margin = new Padding(25, 8, 3, 3) }; r2.Controls.Add(lobby);
            // These handlers are attached after the initial values are set, so building the page
            // does not mark the form dirty.
            port.ValueChanged += delegate { Changed(); }; players.ValueChanged += delegate { Changed(); }; lobby.CheckedChanged += delegate { Changed(); };
            r = Row(p); Button(r, "安装 / 更新服务端", async () => await InstallGame(), true); Button(r, "打开服务端目录", async () => await Sync(() => OpenFolder(opt.Root))); Button(r, "安装 VC++ x64 运行库", async () => await InstallRuntime());
            Label(p, "更新前自动备份 Pal\\Saved。已有配置与存档不会被工具重置。\n原批处理中的自动修改网卡 MTU 已改为诊断提示，开服不自动修改整机网络。", 10);
        }
        /// <summary>
        /// Resolves the path against the current directory after trimming spaces, rejects quotes
        /// and line breaks, and strips trailing separators. For example, " D:\Srv\ " becomes
        /// "D:\Srv".
        /// </summary>
        string Normalize(string p) { p = Path.GetFullPath(p.Trim()); if (p.Contains("\"") || p.Contains("\r") || p.Contains("\n")) throw new Exception("目录包含不支持的字符。"); return p.TrimEnd(Path.DirectorySeparatorChar); }

        void BuildStartup()
        {
            FlowLayoutPanel p = Stack(Page("启动参数"));
            Label(p, "高级启动选项", 20);
            Label(p, "游戏端口、人数与社区服开关在首页设置。社区服公开 IP、公开端口与日志格式读取中文参数中的 PublicIP、PublicPort、LogFormatType。\n公开端口只是社区列表展示信息；实际监听端口由首页决定。", 10);
            legacy = new CheckBox { Text = "启用旧版多线程性能参数", AutoSize = true, Checked = opt.LegacyPerfArgs, Margin = new Padding(3, 10, 3, 10) };
            p.Controls.Add(legacy);
            Label(p, "官方说明：1.0 及以后不设置旧版性能参数可能表现更好，默认关闭。", 10);
            gameApi = new CheckBox { Text = "启用游戏数据 API（-enable-gamedata-api）", AutoSize = true, Checked = opt.EnableGameDataApi, Margin = new Padding(3, 10, 3, 10) };
            p.Controls.Add(gameApi);
            Label(p, "服务端工作线程数（0 = 不指定；需配合旧版性能参数）", 10);
            // The value is clamped into 0..256 for the same reason as the port box.
            workers = new NumericUpDown { Minimum = 0, Maximum = 256, Width = 140, Value = Math.Max(0, Math.Min(256, opt.WorkerThreads)) };
            p.Controls.Add(workers);
            legacy.CheckedChanged += delegate { Changed(); }; gameApi.CheckedChanged += delegate { Changed(); }; workers.ValueChanged += delegate { Changed(); };
            Label(p, "修改后点击顶部“保存设置”，下次启动生效。已有 JSON 启动配置不会被修改，请在这里核对所需选项。", 10);
        }

        /// <summary>
        /// The comparison is an ordinal one, so a change that differs from the applied directory
        /// only in letter case still counts as unapplied.
        /// </summary>
        void CheckPaths() { if (Normalize(rootBox.Text) != opt.Root || Normalize(steamBox.Text) != opt.Steam) throw new Exception("目录已修改，请先点击“应用目录”。"); }

        /// <summary>
        /// The home directory is created first so that the write has a target folder.
        /// </summary>
        void SaveTool() { Directory.CreateDirectory(home); Atomic(ToolFile, json.Serialize(opt)); }

        void BuildConfig()
        {
            TabPage p = Page("中文参数");
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 66 }; Control label = new Label { Text = "搜索中文名称 / 参数 / 分类；仅修改“当前值”。密码默认遮盖。保存后下次开服生效。", AutoSize = true, Location = new Point(0, 0) };
            search = new TextBox { Width = 400, Location = new Point(0, 31) }; CheckBox show = new CheckBox { Text = "显示密码", AutoSize = true, Location = new Point(425, 33) };
            bar.Controls.Add(label); bar.Controls.Add(search); bar.Controls.Add(show);
            grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, SelectionMode = DataGridViewSelectionMode.CellSelect };
            foreach (string c in new string[]{"分类","中文名称","参数","当前值","默认值","说明"}) grid.Columns.Add(c, c);
            // Only column 3, the current value, is editable. Every other column is read-only.
            int[] widths = {90, 150, 210, 180, 110, 360}; for (int i=0;i<6;i++) { grid.Columns[i].Width = widths[i]; grid.Columns[i].ReadOnly = i != 3; }
            grid.Columns[5].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // An edit to the current value of the ServerPlayerMaxNum row is mirrored into the
            // player-count box when it parses and lies within 1..1000. For example, "32" sets the
            // box to 32, while "5000" or "abc" leave it unchanged.
            grid.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e) { Changed(); if (!loading && e.RowIndex >= 0 && e.ColumnIndex == 3 && Convert.ToString(grid.Rows[e.RowIndex].Cells[2].Value) == "ServerPlayerMaxNum") { int requested; if (int.TryParse(Convert.ToString(grid.Rows[e.RowIndex].Cells[3].Value), out requested) && requested >= players.Minimum && requested <= players.Maximum) players.Value = requested; } };
            // Invalid cell values are ignored instead of raising the grid's default error dialog.
            grid.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            // In rows whose Tag equals one fixed category string, the current value is shown as at
            // most 12 dots while the password box is unchecked. A 5-character value shows 5 dots,
            // and a 20-character value shows 12.
            grid.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e) { if (e.ColumnIndex == 3 && Convert.ToString(grid.Rows[e.RowIndex].Tag) == "所有者-令牌与稳定性-不主动关服或删存档" && !show.Checked && e.Value != null) { e.Value = new string('●', Math.Min(12, e.Value.ToString().Length)); e.FormattingApplied = true; } };
            // Toggling the box repaints the grid so the formatting handlers run again. Clearing
            // CurrentCell first matters because the grid refuses to hide the row holding the
            // current cell. The filter matches category, name and key case-insensitively, and an
            // empty search shows every row.
            show.CheckedChanged += delegate { grid.Invalidate(); }; search.TextChanged += delegate { grid.CurrentCell = null; foreach (DataGridViewRow r in grid.Rows) r.Visible = string.Join(" ", r.Cells[0].Value, r.Cells[1].Value, r.Cells[2].Value).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0; };
            grid.CellFormatting += FormatConfigSecrets(show);
            p.Controls.Add(grid); p.Controls.Add(bar);
        }
        void BuildRaw()
        {
            TabPage p = Page("配置原文"); FlowLayoutPanel b = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45 };
            // If Parse throws, ini keeps its previous contents. On success the grid is refilled
            // and the raw text counts as applied, while the form stays dirty until it is saved.
            Button(b, "将原文应用到表单", async () => await Sync(delegate { Ini x = Ini.Parse(raw.Text); ini = x; FillGrid(null); rawDirty = false; dirty = true; Log("原文已应用，请点击保存设置。"); }));
            // Unapplied raw edits are confirmed before being overwritten. Setting loading around
            // the assignment stops TextChanged from marking the regenerated text as a user edit.
            Button(b, "从表单生成原文", async () => await Sync(delegate { if(rawDirty&&!Discard())return; Collect(); loading=true; raw.Text=ini.Render(); loading=false; rawDirty=false; }));
            // Only typing marks the raw text dirty. Programmatic assignments made under loading
            // are ignored.
            raw = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 10f) }; p.Controls.Add(raw); p.Controls.Add(b); raw.TextChanged += delegate { if(!loading){rawDirty=true;Changed();} };
        }
        void BuildBackup()
        {
            FlowLayoutPanel p = Stack(Page("备份与管理")); Label(p, "先安全停服，再备份世界", 20);
            Label(p, "备份包含 Pal\\Saved（存档、配置、日志）与工具设置；不包含游戏程序和模组。\n备份保存在工具目录的 Backups。备份拒绝链接目录，避免递归或备份不完整。", 10);
            FlowLayoutPanel r = Row(p); Button(r, "创建完整备份 ZIP", async () => await Backup(), true); Button(r, "打开备份目录", async () => await Sync(() => OpenFolder(Backups))); Button(r, "打开存档目录", async () => await Sync(() => OpenFolder(Path.Combine(opt.Root, "Pal\\Saved\\SaveGames"))));
            Label(p, "安全管理", 18); r = Row(p);
            Button(r, "配置安全关服", async () => await AuthorizeManagement());
            Button(r, "立即保存世界", async () => await Api("save", "{}"));
            Button(r, "查询在线玩家", async () => await Players());
            Label(p, "安全关服使用本机 REST API：先保存世界，再倒计时 5 秒停服；超时不会强制结束。\n配置安全关服会启用 REST API、为空的管理员密码生成随机值，并请求管理员权限添加入站阻止规则。\n已有服务器需要停服后配置；已有管理员密码会保留。不要把管理接口端口映射到公网。\n\n恢复备份：停服 → 备份当前数据 → 将 ZIP 解压到临时目录 → 用备份中的 Pal\\Saved 替换对应目录。\n不要直接混合不同世界的存档；tool-settings.json 属于工具目录。", 10);
        }
        void BuildNetwork()
        {
            TabPage p = Page("网络诊断"); FlowLayoutPanel r = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48 };
            // Diagnose is passed as a method group, so it runs synchronously through Sync.
            Button(r, "刷新诊断", async () => await Sync(Diagnose)); Button(r, "放行游戏 UDP 端口", async () => await Firewall(false, 8212));
            diag = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(246, 249, 250), Font = new Font("Microsoft YaHei UI", 10f) }; p.Controls.Add(diag); p.Controls.Add(r);
        }
        void BuildLog()
        {
            TabPage p = Page("运行日志"); FlowLayoutPanel r = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48 };
            Button(r, "打开游戏日志目录", async () => await Sync(() => OpenFolder(Path.Combine(opt.Root, "Pal\\Saved\\Logs"))));
            Button(r, "打开工具日志目录", async () => await Sync(() => OpenFolder(Path.GetDirectoryName(LogFile))));
            // The newest *.log file by last write time is opened. A missing log folder or an empty
            // one raises a message instead of starting the editor.
            Button(r, "查看最新游戏日志", async () => await Sync(delegate { string d = Path.Combine(opt.Root, "Pal\\Saved\\Logs"); if (!Directory.Exists(d)) throw new Exception("游戏尚未生成日志。"); FileInfo f = new DirectoryInfo(d).GetFiles("*.log").OrderByDescending(x => x.LastWriteTime).FirstOrDefault(); if (f == null) throw new Exception("尚无日志文件。"); Process.Start("notepad.exe", Q(f.FullName)); }));
            log = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(23, 37, 47), ForeColor = Color.FromArgb(196, 221, 217), Font = new Font("Consolas", 10f), BorderStyle = BorderStyle.None }; p.Controls.Add(log); p.Controls.Add(r);
        }
    }
}
