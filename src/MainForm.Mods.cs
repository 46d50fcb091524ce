/*
 * Builds the mod-management tab and runs its Steam Workshop search, detail lookup, local listing,
 * enable/disable and import actions. Grid rows carry their WorkshopItem or LocalMod in Tag, which
 * the selection handlers, SelectedLocal and DescribeLocal read back. Each action that changes mod
 * state sets busy, takes a timestamped backup under ModBackups, then checks the server is stopped
 * before it loads, edits and saves ModSettings and rebuilds the list through RefreshMods. Network
 * calls share one cancellation source: BeginTransfer replaces it and enables the cancel button,
 * Token hands it out, and EndTransfer only disables the button.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Drawing;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace PalworldHost
{
public partial class MainForm:Form
{
    /// <summary>
    /// Stays null until the first BeginTransfer; Token then falls back to CancellationToken.None,
    /// so requests made before any transfer cannot be cancelled.
    /// </summary>
    CancellationTokenSource transferToken;
    Button cancelTransfer;
    /// <summary>
    /// busy is true while a mod action runs, and the tab-switch handler skips its refresh while it
    /// is set.
    /// </summary>
    readonly string home;Options opt;Ini ini;string loaded;bool dirty,busy,loading,rawDirty;
    Dictionary<string,string[]> meta;
    TextBox rootBox,steamBox,search,raw;NumericUpDown port,players,workers;CheckBox lobby,legacy,gameApi;
    RichTextBox log,diag;Label status;TabControl tabs;DataGridView grid;Panel body;FlowLayoutPanel actions;
    readonly JavaScriptSerializer json;
    UpdateSettings updateCfg;TextBox updateUrl,updateKey,updateInfo;CheckBox autoUpdateCheck,autoUpdateInstall;ComboBox updateChannel;
    UpdateRelease availableUpdate;string availableEnvelope;bool updateExit,checkingUpdate;
    /// <summary>
    /// Backups go under the tool's home folder, not under the server root, so they are kept apart
    /// from the Mods folder that they copy.
    /// </summary>
    string ModBackups{get{return Path.Combine(home,"ModBackups");}}
    /// <summary>
    /// Rebuilt on every access from opt.Root, so it follows any change to the server root.
    /// </summary>
    string SettingsPath{get{return Path.Combine(opt.Root,"Pal\\Saved\\Config\\WindowsServer\\PalWorldSettings.ini");}}
    string ToolFile{get{return Path.Combine(home,"tool-settings.json");}}
    CancellationToken Token{get{return transferToken==null?CancellationToken.None:transferToken.Token;}}
    void InitCancel(Control header)
    {
        cancelTransfer=new Button{Text="取消当前下载",Dock=DockStyle.Right,Width=130,FlatStyle=FlatStyle.Flat,Enabled=false,
            ForeColor=Color.White,BackColor=Color.FromArgb(44,65,76)};
        header.Controls.Add(cancelTransfer);
        // Cancelling only signals the token; the running request must observe Token to stop. The
        // button is disabled right away so a second press has no effect.
        cancelTransfer.Click+=delegate{ if(transferToken!=null){transferToken.Cancel();cancelTransfer.Enabled=false;Log("已请求取消，正在结束当前下载任务……");}};
    }
    void BeginTransfer()
    {
        // A cancelled source cannot be reset, so each transfer gets a fresh one, and the old
        // source is disposed before it is replaced.
        if(transferToken!=null) transferToken.Dispose();
        transferToken=new CancellationTokenSource();
        cancelTransfer.Enabled=true;
    }
    /// <summary>
    /// The source is left in place, so Token keeps returning it, possibly already cancelled, until
    /// the next BeginTransfer.
    /// </summary>
    void EndTransfer(){cancelTransfer.Enabled=false;}
    TabPage modPage;TabControl modTabs;
    TextBox modQuery,workshopInput,steamAccount;
    DataGridView onlineMods,localMods;
    RichTextBox modDetail,localDetail;
    Label searchPageLabel,modSummary;
    int searchPage=1;string lastQuery;
    List<LocalMod> installedMods;ModSettings modSettings;
    /// <summary>
    /// Column name and header both take the given text. Wrapping together with AllCells row sizing
    /// lets two-line cells such as "title\nauthor" show in full.
    /// </summary>
    DataGridView ModGrid(params string[] cols)
    {
        var g=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,
            AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,
            AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells};
        foreach(string c in cols) g.Columns.Add(c,c);g.DefaultCellStyle.WrapMode=DataGridViewTriState.True;return g;
    }
    /// <summary>
    /// WinForms docks the most recently added control first, so a bar added later sits above
    /// earlier top-docked bars and the Fill grid added first takes the space that is left.
    /// </summary>
    FlowLayoutPanel ModBar(Control page,int height)
    {
        var p=new FlowLayoutPanel{Dock=DockStyle.Top,Height=height,Padding=new Padding(0,3,0,0)};page.Controls.Add(p);return p;
    }
    RichTextBox ModDetails(){return new RichTextBox{Dock=DockStyle.Bottom,Height=100,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=Color.FromArgb(241,246,247),Font=new Font("Microsoft YaHei UI",9F),DetectUrls=false};}
    void BuildMods()
    {
        modPage=Page("模组管理");modPage.Padding=new Padding(12);
        modTabs=new TabControl{Dock=DockStyle.Fill};modPage.Controls.Add(modTabs);
        var find=new TabPage("搜索与下载"){Padding=new Padding(8),BackColor=Color.White};
        var installed=new TabPage("已安装 / 依赖"){Padding=new Padding(8),BackColor=Color.White};modTabs.TabPages.Add(find);modTabs.TabPages.Add(installed);
        // The grid is added before its bars and labels so that, by the docking order above, it
        // fills whatever space they leave.
        onlineMods=ModGrid("模组名称","创意工坊 ID","兼容性");onlineMods.Columns[0].FillWeight=60;onlineMods.Columns[1].FillWeight=20;onlineMods.Columns[2].FillWeight=35;find.Controls.Add(onlineMods);
        modDetail=ModDetails();find.Controls.Add(modDetail);
        var dl=ModBar(find,90);
        dl.Controls.Add(new Label{Text="工坊 ID / 链接",AutoSize=true,Margin=new Padding(3,12,5,0)});
        workshopInput=new TextBox{Width=285,Margin=new Padding(3,8,5,0)};dl.Controls.Add(workshopInput);
        dl.Controls.Add(new Label{Text="Steam 账号（可留空）",AutoSize=true,Margin=new Padding(10,12,3,0)});
        steamAccount=new TextBox{Width=150,Margin=new Padding(3,8,5,0)};dl.Controls.Add(steamAccount);dl.SetFlowBreak(steamAccount,true);
        Button(dl,"下载并启用",()=>DownloadMod(true),true);Button(dl,"仅下载 / 更新",()=>DownloadMod(false),false);Button(dl,"查看详情",()=>OnlineDetail(),false);
        Button(dl,"打开模组网页",()=>Sync(delegate{Process.Start("https://steamcommunity.com/sharedfiles/filedetails/?id="+SelectedWorkshopId());}),false);
        var search=ModBar(find,48);modQuery=new TextBox{Width=280,Margin=new Padding(3,8,8,3)};search.Controls.Add(modQuery);
        // Previous only steps down while above page 1. Next has no upper bound, and SearchMods
        // resets to page 1 whenever the query text changes.
        Button(search,"搜索",()=>SearchMods(),true);Button(search,"上一页",async()=>{if(searchPage>1){searchPage--;await SearchMods();}},false);
        Button(search,"下一页",async()=>{searchPage++;await SearchMods();},false);
        Button(search,"浏览器搜索",()=>Sync(delegate{Process.Start("https://steamcommunity.com/workshop/browse/?appid=1623730&searchtext="+Uri.EscapeDataString(modQuery.Text));}),false);
        searchPageLabel=new Label{Text="第 1 页",AutoSize=true,Margin=new Padding(5,12,0,0)};search.Controls.Add(searchPageLabel);
        find.Controls.Add(new Label{Dock=DockStyle.Top,Height=54,Text="搜索关键词、工坊 ID 或链接。下载后检查服务端兼容性；仅支持带 Info.json 的官方模组包。\n匿名下载受限时填 Steam 账号，密码与验证码在 SteamCMD 窗口输入，工具不保存密码。\n下载失败或超时自动重试，最多 3 次；可用右上角按钮取消。",ForeColor=Color.FromArgb(65,85,94)});
        // Copying the ID into workshopInput makes the download, detail and web-page buttons act on
        // the selected row, because all of them read the ID from that box.
        onlineMods.SelectionChanged+=delegate{ if(onlineMods.SelectedRows.Count>0){var item=onlineMods.SelectedRows[0].Tag as WorkshopItem;if(item!=null){workshopInput.Text=item.Id;modDetail.Text=item.Title+"\n创意工坊 ID："+item.Id+"\n"+(string.IsNullOrEmpty(item.Description)?"点击“查看详情”获取作者说明。搜索结果尚未验证服务端兼容性，下载后按 Info.json 检查。":item.Description);}}};
        localMods=ModGrid("模组 / 包名","版本","启用状态","依赖 / 检查");localMods.Columns[0].FillWeight=40;localMods.Columns[1].FillWeight=15;localMods.Columns[2].FillWeight=25;localMods.Columns[3].FillWeight=65;installed.Controls.Add(localMods);
        localDetail=ModDetails();installed.Controls.Add(localDetail);
        var mgmt=ModBar(installed,48);
        Button(mgmt,"启用选中（含前置）",()=>EnableSelected(),true);Button(mgmt,"停用选中",()=>DisableSelected(),false);
        // Order of steps: confirm, back up, check the server is stopped and the folders are not
        // links, turn off every mod, save, then refresh. No files are deleted.
        Button(mgmt,"关闭全部模组",async()=>{if(!Confirm("确认关闭全部模组？仅设置开关，不删除文件。","关闭模组"))return;busy=true;try{await BackupBeforeMods();RequireModStopped();var s=ModSettings.Load(opt.Root);s.DisableAll();s.Save(opt.Root);RefreshMods();Log("模组已全部关闭；下次启动生效。");}catch(Exception ex){Fail("关闭全部模组",ex);}finally{busy=false;}},false);
        Button(mgmt,"搜索缺失依赖",()=>SearchDependency(),false);
        // ValidateModsForStart runs before StartServer, so any exception it raises aborts the
        // start and is reported through Fail.
        Button(mgmt,"应用并启动服务器",async()=>{busy=true;try{await BackupBeforeMods();RequireModStopped();ValidateModsForStart();await StartServer();Log("模组已校验 / 备份；游戏部署中…");}catch(Exception ex){Fail("保存模组",ex);}finally{busy=false;}},false);
        var install=ModBar(installed,48);
        Button(install,"导入 ZIP",()=>ImportZip(),false);Button(install,"导入文件夹 / 订阅",()=>ImportFolder(),false);
        Button(install,"刷新列表",()=>Sync(RefreshMods),false);
        Button(install,"打开模组目录",()=>Sync(delegate{OpenFolder(ModSettings.Load(opt.Root).Workshop);}),false);Button(install,"打开模组备份",()=>Sync(()=>OpenFolder(ModBackups)),false);
        modSummary=new Label{Dock=DockStyle.Top,Height=54,ForeColor=Color.FromArgb(65,85,94),Text="安装、更新、启停前请先停服。改动先备份存档和模组配置，启动服务器后由游戏部署。"};installed.Controls.Add(modSummary);
        localMods.SelectionChanged+=delegate{DescribeLocal();};
        // Refreshes each time the mod tab is opened, unless an action is running. Errors go to the
        // summary label instead of a message box.
        tabs.SelectedIndexChanged+=delegate{if(tabs.SelectedTab==modPage&&!busy){try{RefreshMods();}catch(Exception ex){modSummary.Text=ex.Message;}}};
}
    /// <summary>
    /// Runs two passes. SteamWorkshop.Search fills the grid first, and a failure there is only
    /// logged. The Steam browse page is then scraped, and if that yields items it replaces the
    /// rows.
    /// </summary>
    async Task SearchMods()
    {
        if(string.IsNullOrWhiteSpace(modQuery.Text)){Warn("请输入搜索内容。");return;}
        try{if(onlineMods.DataSource==null)onlineMods.Rows.Clear();onlineMods.Cursor=Cursors.WaitCursor;
        // A new query restarts at page 1. Example: page 3 of "map", then searching "pal" requests
        // page 1.
        if(lastQuery!=modQuery.Text){searchPage=1;lastQuery=modQuery.Text;}
        try{List<WorkshopItem> result=await SteamWorkshop.Search(modQuery.Text,searchPage,Token);Sync(delegate{PopulateWorkshop(result);});}
        catch(Exception ex){Sync(()=>Log("工坊专用搜索失败："+ex.Message));}
        var url="https://steamcommunity.com/workshop/browse/?appid=1623730&browsesort=textsearch&searchtext="+Uri.EscapeDataString(modQuery.Text)+"&p="+searchPage+"&numperpage=10";
        var html=await SteamWorkshop.Request(url,null,Token);
        // The results container marker must exist; without it the page layout is treated as
        // unrecognised and the outer catch logs the error along with the proxy state.
        var i=html.IndexOf("workshopItemsCtn");if(i<0)throw new Exception("Steam 搜索页格式已变化。可在浏览器搜索，或直接粘贴工坊链接。");
        // The slice runs from the marker to "</body>", or to the end of the page when there is
        // none. Math.Max keeps the length from going negative.
        int end=html.IndexOf("</body>",i);var b=html.Substring(i,Math.Max(0,(end<0?html.Length:end)-i));
        var ids=System.Text.RegularExpressions.Regex.Matches(b,@"WorkshopItem_FileID_(\d+)");
        if(ids.Count==0)throw new Exception("Steam 搜索页面已变化。可打开 Steam 搜索页，或直接粘贴工坊链接。");
        // Each block starts at an anchor whose class contains WorkshopItemPreviewHolder and lazily
        // extends to the next such anchor or to the end of the slice.
        var blocks=System.Text.RegularExpressions.Regex.Matches(b,@"<a\b(?=[^>]*\bclass=""[^""]*WorkshopItemPreviewHolder)[\s\S]*?(?=<a\b(?=[^>]*\bclass=""[^""]*WorkshopItemPreviewHolder)|$)");
        // IDs and blocks are paired by index, and at most 10 are used. Example: 12 IDs and 11
        // blocks give n = 10.
        var results=new List<WorkshopItem>();int n=Math.Min(10,Math.Min(ids.Count,blocks.Count));
        for(int k=0;k<n;k++){string id=ids[k].Groups[1].Value,block=blocks[k].Value;
            var t=System.Text.RegularExpressions.Regex.Match(block,@"WorkshopItemTitle[^>]*>(.*?)</div>");
            var d=System.Text.RegularExpressions.Regex.Match(block,@"class=""[^""]*WorkshopItemDescription[^""]*""[^>]*>(.*?)</div>");
            // An item is kept only when its author link matches the
            // /id/<name>/myworkshopfiles/?appid= form. The title falls back to the author's name
            // when no title element matches.
            var author=System.Text.RegularExpressions.Regex.Match(block,@"class=""[^""]*WorkshopItemAuthorName[^""]*""[^>]*>\s*<a[^>]*href=""https://steamcommunity\.com/id/(?<id>[^/]+)/myworkshopfiles/\?appid=1623730(?:""|&)[^>]*>(?<name>[^<]+)</a>");
            if(author.Success)results.Add(new WorkshopItem{Id=id,Title=WebUtility.HtmlDecode((t.Success?t.Groups[1].Value:author.Groups["name"].Value).Trim()),Author=WebUtility.HtmlDecode(author.Groups["name"].Value.Trim()),AuthorId=author.Groups["id"].Value,Description=PlainText(d.Success?d.Groups[1].Value:"")});
            else Log("已跳过无归属作者的工坊项："+id);
        }
        // When every item was skipped, the rows from the first pass are cleared too, so no
        // unverified entries stay on screen.
        if(results.Count==0){Sync(()=>{if(onlineMods.DataSource==null)onlineMods.Rows.Clear();Log("未找到带已验证归属作者的专用模组。已拒绝显示缺少作者或无法验证的项目。");});return;}
        // Scraped rows show title and author on two lines. Rows are only rewritten when the grid
        // has no DataSource bound.
        Sync(delegate{if(onlineMods.DataSource==null){onlineMods.Rows.Clear();foreach(var item in results){int r=onlineMods.Rows.Add(item.Title+"\n"+item.Author,item.Id,"未验证；下载后按 Info.json 检查");onlineMods.Rows[r].Tag=item;}}searchPageLabel.Text="第 "+searchPage+" 页";Log("已加载专用模组搜索结果");});}
        catch(Exception ex){Sync(()=>Log("搜索失败："+ex.Message+"\n"+Proxy()));}
        finally{Sync(delegate{onlineMods.Cursor=Cursors.Default;});}
    }
    void Fail(string title,Exception ex){Log(title+"失败："+ex.Message);MessageBox.Show(ex.Message,title,MessageBoxButtons.OK,MessageBoxIcon.Warning);}
    void Warn(string text){Log(text);MessageBox.Show(text,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);}
    bool Confirm(string text,string title){return MessageBox.Show(text,title,MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes;}
    /// <summary>
    /// Tags become spaces before entities are decoded, so markup inside entities is not mistaken
    /// for tags. Example: "&lt;b&gt;Hi&lt;/b&gt;&amp;amp;x" becomes "Hi &amp;x".
    /// </summary>
    static string PlainText(string html){return WebUtility.HtmlDecode(Regex.Replace(html,"<[^>]+>"," ")).Trim();}
    /// <summary>
    /// GetProxy returns the target URI itself when no proxy applies, so a host equal to the target
    /// means a direct connection.
    /// </summary>
    string Proxy(){var u=WebRequest.DefaultWebProxy==null?null:WebRequest.DefaultWebProxy.GetProxy(new Uri("https://steamcommunity.com/"));return u==null||u.Host=="steamcommunity.com"?"未使用系统代理。":"系统代理："+u;}
    void PopulateWorkshop(List<WorkshopItem> list){onlineMods.Rows.Clear();foreach(var item in list){int r=onlineMods.Rows.Add(item.Title,item.Id,"未验证；下载后按 Info.json 检查");onlineMods.Rows[r].Tag=item;}searchPageLabel.Text="第 "+searchPage+" 页";}
    string SelectedWorkshopId()
    {
        return SteamWorkshop.Id(workshopInput.Text);
    }
    async Task OnlineDetail()
    {
        // An empty ID is rejected here before any request is made.
        try{var id=SelectedWorkshopId();if(id.Length==0)throw new Exception("请先选择或输入工坊链接。");
            var item=await SteamWorkshop.Detail(id,Token);
            if(item==null||item.Title.Length==0)throw new Exception("未查询到该模组。");
            // Descriptions of 8 characters or fewer are replaced by a prompt to check the web
            // page.
            modDetail.Text=item.Title+"\n创意工坊 ID："+item.Id+"\n说明："+(item.Description.Length>8?item.Description:"作者未提供文字说明，请打开模组网页核对兼容性。");
        }catch(Exception ex){Fail("查看模组详情",ex);}
    }
    void RefreshMods()
    {
        if(localMods==null)return;
        // The selection is remembered by package name so that it survives the rebuild of the rows
        // below.
        var selected=localMods.SelectedRows.Count>0&&localMods.SelectedRows[0].Tag is LocalMod?((LocalMod)localMods.SelectedRows[0].Tag).Package:null;
        modSettings=ModSettings.Load(opt.Root);installedMods=ModFiles.Scan(modSettings.Workshop);localMods.Rows.Clear();
        foreach(var m in installedMods){
            // Status priority: scan error, then not server-capable, then missing dependencies,
            // otherwise installed.
            var missing=ModFiles.Missing(m,installedMods);var conflict=m.Error??(!m.Server?"不支持服务端":missing.Count>0?"缺少："+string.Join("、",missing.ToArray()):"依赖已安装；版本兼容性请核对作者说明");
            // A duplicate package name overrides every other status for each copy that shares it.
            if(installedMods.Count(x=>x.Package==m.Package)>1)conflict="重复包名，禁止启用";
            int r=localMods.Rows.Add((m.Info==null?m.Package:m.Info.ModName)+"\n"+m.Package,
                m.Info==null?"—":m.Info.Version,
                modSettings.Active.Contains(m.Package)?(modSettings.Enabled?"已启用（下次启动生效）":"已勾选 / 全局关闭"):"未启用",
                conflict);
            // Error, client-only and missing-dependency rows are shown in red. A duplicate alone
            // does not colour the row.
            localMods.Rows[r].Tag=m;if(m.Error!=null||!m.Server||missing.Count>0)localMods.Rows[r].DefaultCellStyle.ForeColor=Color.FromArgb(164,70,42);
            if(m.Package==selected)localMods.Rows[r].Selected=true;
        }
        // Active entries with no scanned folder get placeholder rows that carry a LocalMod with
        // Error set, so the user can select them and remove them with the disable action.
        var missingConfigured=modSettings.Active.Where(k=>!installedMods.Any(x=>x.Package==k)).ToList();
        foreach(var package in missingConfigured){int r=localMods.Rows.Add(package,"—","配置已勾选","文件缺失；可选中并停用此项");localMods.Rows[r].Tag=new LocalMod{Folder=Path.Combine(modSettings.Workshop,package),Info=new ModInfo{PackageName=package,ModName=package},Error="配置启用了此模组，但文件已缺失。可点击停用选中移除该启用记录。"};localMods.Rows[r].DefaultCellStyle.ForeColor=Color.FromArgb(164,70,42);}
        modSummary.Text="模组目录："+modSettings.Workshop+"\n"+installedMods.Count+" 个模组；全局开关："+(modSettings.Enabled?"开启":"关闭")+(missingConfigured.Count>0?"；配置中缺失的模组："+string.Join("、",missingConfigured.ToArray()):"。启停后须重新启动服务器；安装 / 更新前自动备份。");
        DescribeLocal();
    }
    LocalMod SelectedLocal()
    {
        if(localMods.SelectedRows.Count==0||!(localMods.SelectedRows[0].Tag is LocalMod))throw new Exception("请先选择一个已安装的模组。");
        return (LocalMod)localMods.SelectedRows[0].Tag;
    }
    void DescribeLocal()
    {
        if(localMods.SelectedRows.Count==0){localDetail.Text="选择模组查看依赖、来源和部署记录。";return;}
        // Rows whose LocalMod has no Info show only its Error text. Placeholder rows do have Info,
        // so they take the full description below.
        LocalMod m=localMods.SelectedRows[0].Tag as LocalMod;if(m==null)return;if(m.Info==null){localDetail.Text=m.Error;return;}
        // This manifest under Mods\ManagedMods\<package> is only checked for existence, as
        // evidence that the package was deployed once.
        var missing=ModFiles.Missing(m,installedMods);var record=Path.Combine(opt.Root,"Mods","ManagedMods",m.Package,"InstallManifest.json");
        localDetail.Text=(m.Info.ModName??m.Package)+"  /  "+m.Package+"\n作者："+m.Info.Author+"  版本："+m.Info.Version+"  最低游戏修订号："+(m.Info.MinRevision.HasValue?m.Info.MinRevision.Value.ToString():"作者未声明")+"\n依赖："+string.Join("、",m.Info.Dependencies??new string[0])+"\n"+(missing.Count>0?"缺失依赖："+string.Join("、",missing.ToArray()):"前置文件已安装；启用时会按依赖顺序启用。")+"\n来源工坊 ID："+(m.WorkshopId==""?"本地导入 / 未记录":m.WorkshopId)+"\n"+(File.Exists(record)?"发现游戏部署记录（不代表当前进程已加载最新版本）。":"尚无游戏部署记录；保存启用后启动服务器部署。")+"\n"+(m.Error??(m.Server?"已声明服务端支持；客户端是否也需安装请看作者说明。":"仅客户端模组，不能在本工具启用。"));
    }
    /// <summary>
    /// Nothing is checked while the global switch is off. The order returned by EnableOrder is
    /// discarded, so the call matters here only through an exception it raises.
    /// </summary>
    void ValidateModsForStart()
    {
        var s=ModSettings.Load(opt.Root);
        if(!s.Enabled)return;
        ModFiles.EnableOrder(s.Active,ModFiles.Scan(s.Workshop));
    }
    /// <summary>
    /// Runs the path checks, the stopped-server check and NoLink on the Mods folder and the backup
    /// folder. Callers run BackupBeforeMods before this.
    /// </summary>
    void RequireModStopped(){CheckPaths();RequireStopped();ModFiles.NoLink(Path.Combine(opt.Root,"Mods"));ModFiles.NoLink(ModBackups);}
    async Task BackupBeforeMods()
    {
        // Without a server root there is nothing to back up, and no backup folder is created.
        if(!Directory.Exists(opt.Root))return;
        // Names are stamped to the second, so two backups within the same second share one folder.
        // That is why the ini copy overwrites and any existing saves.zip is deleted first.
        string dir=Path.Combine(ModBackups,DateTime.Now.ToString("yyyyMMdd-HHmmss"));Directory.CreateDirectory(dir);
        ModFiles.NoLink(Path.Combine(opt.Root,"Mods"));string mods=Path.Combine(opt.Root,"Mods");
        if(Directory.Exists(mods)){string manifest=Path.Combine(mods,"ManagedMods");if(Directory.Exists(manifest))await ModFiles.CopyAsync(manifest,Path.Combine(dir,"ManagedMods"));string pal=Path.Combine(mods,"PalModSettings.ini");if(File.Exists(pal))File.Copy(pal,Path.Combine(dir,"PalModSettings.ini"),true);}
        // includeBaseDirectory is false, so the archive entries are relative to the saves folder
        // itself.
        if(Directory.Exists(opt.Saves)){string zip=Path.Combine(dir,"saves.zip");if(File.Exists(zip))File.Delete(zip);ZipFile.CreateFromDirectory(opt.Saves,zip,CompressionLevel.Optimal,false);}
        Log("已创建安装 / 启停前模组备份："+dir);
    }
    async Task EnableSelected()
    {
        busy=true;try{await BackupBeforeMods();RequireModStopped();var m=SelectedLocal();var s=ModSettings.Load(opt.Root);
            // Declining here returns after the backup has already been written. finally still
            // clears busy.
            if(!s.Enabled&&!Confirm("全局模组当前为关闭；启用选中模组会让所有已启用模组在下次启动时生效。是否打开开关？","启用模组"))return;
            // Setting the Tag to the scanned LocalMod with the same package matters little, since
            // RefreshMods rebuilds every row and reselects by package. First throws when the
            // package is absent from installedMods, and the catch reports it.
            s.EnableWithDependencies(m.Package,installedMods);s.Save(opt.Root);if(localMods.SelectedRows.Count>0)localMods.SelectedRows[0].Tag=installedMods.First(x=>x.Package==m.Package);RefreshMods();
            Log("模组已加入启用列表 / 前置已按依赖顺序启用；请启动服务器部署。");}catch(Exception ex){Fail("启用模组",ex);}finally{busy=false;}
    }
    async Task DisableSelected()
    {
        busy=true;try{await BackupBeforeMods();RequireModStopped();var m=SelectedLocal();
            if(!Confirm("停用模组不删除文件："+(m.Info==null?m.Package:m.Info.ModName??m.Package)+"？","停用模组"))return;
            // RemoveAll drops every occurrence of the package, duplicates included.
            var s=ModSettings.Load(opt.Root);s.Active.RemoveAll(x=>x==m.Package);s.Save(opt.Root);RefreshMods();Log("模组已从启用列表移除；请启动服务器部署。");
        }catch(Exception ex){Fail("停用模组",ex);}finally{busy=false;}
    }
    async Task SearchDependency()
    {
        // Computes the missing dependencies and logs them; nothing is searched online.
        try{var l=SelectedLocal();if(l.Info==null||l.Info.Dependencies==null||l.Info.Dependencies.Length==0)throw new Exception("该模组没有声明依赖。");
            var s=new HashSet<string>(installedMods.Select(x=>x.Package));var missing=l.Info.Dependencies.Where(x=>!s.Contains(x)).ToList();
            // Filters again against a fresh scan, in case installedMods is older than what is now
            // on disk.
            var all=ModFiles.Scan(ModSettings.Load(opt.Root).Workshop);missing=missing.Where(x=>!all.Any(y=>y.Package==x)).ToList();
            if(missing.Count==0)Log("所有声明依赖均已安装；启用前请确认版本互相兼容。");
            else Log("缺失前置："+string.Join("、",missing.ToArray())+"。可逐个下载对应 ID 后再启用。");
        }catch(Exception ex){Fail("依赖搜索",ex);}
    }
    async Task ImportZip()
    {
        var dialog=new OpenFileDialog{Filter="模组包(*.zip)|*.zip",CheckFileExists=true};if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        string path=Path.GetFullPath(dialog.FileName);
        try{
            // Entry.Name has no directory part, so an Info.json at any depth of the archive passes
            // this check.
            Log("正在检查模组 ZIP：\n"+path);List<string> names;using(var archive=ZipFile.OpenRead(path))names=archive.Entries.Select(e=>e.Name).ToList();
            // The temporary folder is deleted in finally, so it is removed whether or not the
            // import succeeds.
            if(!names.Contains("Info.json"))throw new Exception("ZIP 缺少 Info.json，未安装。");var temp=Path.Combine(Path.GetTempPath(),"PalworldHost_"+Stamp());try{ModFiles.Extract(path,temp);await ImportPackages(ModFiles.FindPackages(temp),"");}finally{if(Directory.Exists(temp))Directory.Delete(temp,true);}
        }catch(Exception ex){Fail("导入 ZIP 模组",ex);}
    }
    async Task ImportFolder()
    {
        var dialog=new FolderBrowserDialog{Description="选择模组文件夹，或 Steam 工坊订阅目录 1623730\\创意工坊\\<ID>"};if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        // A folder that holds Info.json directly is imported as one package with no workshop ID.
        string folder=dialog.SelectedPath,id="";if(File.Exists(Path.Combine(folder,"Info.json"))){await ImportPackages(new List<string>{folder},"");return;}
        string workshop=Path.GetDirectoryName(folder),content=Path.GetDirectoryName(workshop);
        // When the parent folder is named 1623730, the chosen folder is one subscribed item.
        // Example: …\1623730\12345 gives id "12345", and only that folder is searched for
        // packages.
        if(string.Equals(Path.GetFileName(workshop),"1623730",StringComparison.OrdinalIgnoreCase)){content=workshop;workshop=folder;id=Path.GetFileName(folder);}
        else if(Directory.Exists(Path.Combine(folder,"1623730")))content=Path.Combine(folder,"1623730");
        else throw new Exception("该目录内没有 Info.json，也不是订阅目录。");
        // When no ID was found, the whole content folder is imported, and the prompt says so.
        if(!Confirm("确认云部署加载"+(id.Length>0?"订阅 "+id:"整个模组目录")+"？本地文件不会被删除。","云部署模组"))return;
        await ImportPackages(ModFiles.FindPackages(id.Length>0?workshop:content),id);
    }
    string ReadLogDelta(string path,long offset)
    {
        // Reads from offset but returns at most the last 64 KiB, and an offset past the end
        // restarts at 0. Example: length 200000 and offset 10000 start reading at 134464.
        // FileShare.ReadWrite allows reading while another process is writing the file.
        if(!File.Exists(path))return "";using(var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){if(offset>fs.Length)offset=0;fs.Position=Math.Max(offset,fs.Length-64*1024);using(var reader=new StreamReader(fs))return reader.ReadToEnd();}
    }
}
}
