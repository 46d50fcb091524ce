/*
 * Holds the settings side of the server manager window, including its help, diagnostics and update
 * pages. The INI load, edit and save flow runs LoadConfig, then FillGrid, then Collect, then Save,
 * with Atomic doing the write. The `loaded` snapshot in Save rejects a write if the file changed
 * on disk after it was read. Servers finds server processes by executable path under opt.Root, and
 * install, stop and config changes check it first. TestConfig runs the load and save path against
 * a scratch folder and reports each outcome through a callback.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web.Script.Serialization;
namespace PalworldHost {
 public partial class MainForm:Form{
 /// <summary>
 /// Fills the help page with static setup steps; it reads no server or config state.
 /// </summary>
 void BuildHelp(){var p=Stack(Page("使用帮助"));Label(p,"让朋友顺利加入",20);Label(p,"① 解压整个软件包后运行 PalworldHost.exe，不要在压缩包内直接运行。\n"
 +"② 安装服务端后，修改房间名称、密码、经验倍率等并保存。\n"
 +"③ 建议在首次开服前点击“配置安全关服”，然后放行游戏 UDP 端口。\n"
 +"④ 游戏内直连：服务器公网 IP:8211（或你设置的游戏端口）。\n"
 +"⑤ 云服务器还需放行安全组；家庭网络还需路由器 UDP 转发或支持 UDP 的内网穿透。\n"
 +"⑥ 显示进程运行不代表已成功联机；请查看游戏日志并用游戏客户端连接确认。\n"
 +"⑦ 关闭本软件不会关闭服务端；重新打开可识别同目录服务端进程。\n"
 +"⑧ 模组管理支持搜索、下载、导入、启停及依赖检查；游戏启动时部署，需使用支持服务端的模组包。\n\n"
 +"兼容 Windows 10/11 x64、Windows Server 2019/2022/2025，需 .NET Framework 4.8。\n服务端运行库请使用微软 VC++ x64 或游戏自带 UEPrereqSetup_x64.exe。\n"
 +"配置中的数值上限以当前游戏版本为准；中文说明继承原工具，未知新增参数保留英文名称。\n\n本工具基于你提供的帕鲁脚本重制，借鉴 DayZ 工具的分页流程；非 Pocketpair 官方软件。",10);
 var r=Row(p);Button(r,"官方服务端文档",()=>Sync(()=>Process.Start("https://docs.palworldgame.com/")),false);
 }
 /// <summary>
 /// Callable from any thread: calls from a worker are re-posted to the UI thread. The status line
 /// shows only the first 135 characters, and only while busy.
 /// </summary>
 void Log(string s){ if(InvokeRequired){BeginInvoke(new Action<string>(Log),s);return;} if(busy&&status!=null)status.Text=s.Length>135?s.Substring(0,135)+"…":s;
 // The on-screen log is emptied once it passes 150000 characters so it cannot grow without limit.
 // A failure to write the log file is ignored, so logging never throws.
 string line="["+DateTime.Now.ToString("HH:mm:ss")+"] "+s+Environment.NewLine; if(log!=null){if(log.TextLength>150000)log.Clear();log.AppendText(line);log.ScrollToCaret();} try{Directory.CreateDirectory(Path.GetDirectoryName(LogFile));File.AppendAllText(LogFile,line,Encoding.UTF8);}catch{} }
 /// <summary>
 /// Trailing backslashes are stripped because a backslash before the closing quote would escape it
 /// on a Windows command line, so C:\Pal\ becomes "C:\Pal".
 /// </summary>
 static string Q(string s)=>"\""+s.TrimEnd('\\')+"\"";
 void OpenFolder(string p){Directory.CreateDirectory(p);Process.Start("explorer.exe",Q(p));}
 /// <summary>
 /// Writes to a uniquely named sibling temp file first, then swaps it in with File.Replace or moves
 /// it if the target is new. The finally block removes the temp file if the swap failed, and the
 /// file has no BOM.
 /// </summary>
 public static void Atomic(string p,string s){Directory.CreateDirectory(Path.GetDirectoryName(p));string t=p+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(t,s,new UTF8Encoding(false));try{if(File.Exists(p))File.Replace(t,p,null);else File.Move(t,p);}finally{if(File.Exists(t))File.Delete(t);}}
 /// <summary>
 /// If the settings file is missing or blank, the installed defaults are used. `loaded` keeps the
 /// exact disk text so that Save can detect outside edits.
 /// </summary>
 void LoadConfig(){loading=true;try{ini=null;loaded="";grid.Rows.Clear();string d=Path.Combine(opt.Root,"DefaultPalWorldSettings.ini");Ini defaults=File.Exists(d)?Ini.Parse(File.ReadAllText(d)):null;if(File.Exists(SettingsPath)){loaded=File.ReadAllText(SettingsPath);if(!string.IsNullOrWhiteSpace(loaded))ini=Ini.Parse(loaded);else if(defaults!=null)ini=Ini.Parse(defaults.Text);}else if(defaults!=null)ini=Ini.Parse(defaults.Text);
 // Any key found only in the defaults is appended, so new game options still appear in the grid. A
 // player count is taken from the INI only if it is within 1 to 1000; otherwise the stored option
 // stays.
 if(ini!=null){if(defaults!=null)foreach(string n in defaults.Order)if(!ini.Values.ContainsKey(n))ini.Set(n,defaults.Get(n,""));FillGrid(defaults);raw.Text=ini.Render();}else raw.Text="";int p;if(ini!=null&&int.TryParse(ini.Get("ServerPlayerMaxNum",""),out p)&&p>=1&&p<=1000)opt.Players=p;port.Value=opt.Port;players.Value=opt.Players;lobby.Checked=opt.PublicLobby;workers.Value=Math.Max(0,Math.Min(256,opt.WorkerThreads));legacy.Checked=opt.LegacyPerfArgs;gameApi.Checked=opt.EnableGameDataApi;dirty=false;rawDirty=false;}finally{loading=false;} }
 /// <summary>
 /// Saves and restores `loading` instead of clearing it, because LoadConfig calls this while
 /// already loading. Keys with no meta entry are shown under their raw name, and each row's Tag
 /// keeps the raw INI value for later conversion.
 /// </summary>
 void FillGrid(Ini defaults){bool old=loading;loading=true;grid.Rows.Clear();if(ini!=null)foreach(string k in ini.Order){string[] m;meta.TryGetValue(k,out m);int i=grid.Rows.Add(m==null?"其他/新增":m[1],m==null?k:m[2],k,Ini.Display(ini.Get(k,"")),defaults==null?"":Ini.Display(defaults.Get(k,"")),m==null?"来自当前服务端；请按官方说明修改。":m[3]);grid.Rows[i].Tag=ini.Get(k,"");}int p;if(ini!=null&&int.TryParse(ini.Get("ServerPlayerMaxNum",""),out p)&&p>=1&&p<=1000)players.Value=p;loading=old;}
 /// <summary>
 /// EndEdit commits a cell still being edited before the values are read. Conversion errors are
 /// prefixed with the key. The final re-parse makes a value that renders unparseable throw here,
 /// before anything is written.
 /// </summary>
 void Collect(){ if(ini==null)throw new Exception("请先安装或选择已有服务端。");grid.EndEdit();foreach(DataGridViewRow row in grid.Rows){string k=(string)row.Cells[2].Value;try{ini.Set(k,Ini.ConvertValue(Convert.ToString(row.Cells[3].Value),(string)row.Tag));}catch(Exception ex){throw new Exception(k+"："+ex.Message);}} Ini.Parse(ini.Render());}
 /// <summary>
 /// Steps run in this order: refuse unapplied raw text, require the server stopped, collect the
 /// grid, then compare the disk text with `loaded`. Any failure leaves the file untouched. A backup
 /// is copied before the atomic write, and tool options are saved even when no INI exists.
 /// </summary>
 void Save(){CheckPaths();if(rawDirty)throw new Exception("配置原文有未应用的修改，请先点击“将原文应用到表单”。");if(ini!=null){RequireStopped();Collect();ini.Set("ServerPlayerMaxNum",((int)players.Value).ToString());string now=File.Exists(SettingsPath)?File.ReadAllText(SettingsPath):"";if(now!=loaded)throw new Exception("配置已被其他程序修改，请重新载入后再保存。");if(File.Exists(SettingsPath)){Directory.CreateDirectory(Backups);File.Copy(SettingsPath,Path.Combine(Backups,"Settings_"+Stamp()+".ini"));}Atomic(SettingsPath,ini.Render());loaded=File.ReadAllText(SettingsPath);loading=true;raw.Text=loaded;loading=false;}opt.Port=(int)port.Value;opt.Players=(int)players.Value;opt.PublicLobby=lobby.Checked;opt.WorkerThreads=(int)workers.Value;opt.LegacyPerfArgs=legacy.Checked;opt.EnableGameDataApi=gameApi.Checked;SaveTool();dirty=false;Log("设置已保存，下次开服生效。原文修改需先应用到表单。");}
 /// <summary>
 /// The GUID suffix keeps two backups within one millisecond from sharing a name, since File.Copy
 /// without overwrite throws on an existing file.
 /// </summary>
 static string Stamp(){return DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N").Substring(0,6);}
 // A process that exits during the scan can no longer be named; it is not running, so it is skipped.
 List<Process> Servers(){ var list=new List<Process>(); foreach(Process p in Process.GetProcesses()){ string name;try{name=p.ProcessName;}catch(InvalidOperationException){p.Dispose();continue;} if(!name.StartsWith("PalServer",StringComparison.OrdinalIgnoreCase)){p.Dispose();continue;}
 // The separator added to the root stops a sibling such as C:\Pal2 matching a root of C:\Pal. A
 // process whose path cannot be read aborts the whole scan. The caller owns and must dispose the
 // returned processes.
 try{string f=Path.GetFullPath(p.MainModule.FileName);if(f.StartsWith(opt.Root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))list.Add(p);else p.Dispose();}catch(Exception){p.Dispose();throw new Exception("存在无法核实路径的帕鲁进程，请使用相同权限运行管理器。");}} return list; }
 /// <summary>
 /// Disposes every process found, then throws if there was at least one.
 /// </summary>
 void RequireStopped(){var l=Servers();bool any=l.Count>0;foreach(var p in l)p.Dispose();if(any)throw new Exception("请先安全停服，再进行更新、备份或配置修改。");}
 /// <summary>
 /// SteamCMD is fetched only when its exe is missing, and the zip is deleted whether or not
 /// extraction succeeds.
 /// </summary>
 async Task Install(){CheckPaths();Directory.CreateDirectory(opt.Root);Directory.CreateDirectory(opt.Steam);var exe=Path.Combine(opt.Steam,"steamcmd.exe");if(!File.Exists(exe)){Log("下载 SteamCMD…");string zip=Path.Combine(home,"steamcmd.zip");await Download("https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip",zip);try{ZipFile.ExtractToDirectory(zip,opt.Steam);}finally{File.Delete(zip);}}
 // An anonymous login with validate installs or repairs the app; any nonzero exit code aborts the
 // install.
 Log("下载或更新帕鲁服务端…");int code=await Run(exe,"+force_install_dir "+Q(opt.Root)+" +login anonymous +app_update "+opt.App+" validate +quit",home);if(code!=0)throw new Exception("SteamCMD 失败："+code);
 // The marker file makes the VC++ installer run once per server folder. A nonzero result is only
 // logged and writes no marker, so the installer runs again next time.
 string redist=Path.Combine(opt.Root,"Redist","VC_redist.x64.exe");string marker=Path.Combine(opt.Root,"Saved","palworldhost-vcredist.done");if(File.Exists(redist)&&!File.Exists(marker)){Log("请确认 UAC，安装或确认服务端所需 VC++ x64 组件…");code=await Run(redist,"/passive /norestart",opt.Root,true);if(code!=0)Log("VC++ 返回 "+code+"；若已有更新版本可忽略，否则请安装微软 VC++ x64。");else{Directory.CreateDirectory(Path.GetDirectoryName(marker));File.WriteAllText(marker,DateTime.Now.ToString());}}
 // Defaults are copied only when no settings file exists, so existing settings are never
 // overwritten.
 var d=Path.Combine(opt.Root,"DefaultPalWorldSettings.ini");if(File.Exists(d)&&!File.Exists(SettingsPath)){Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));File.Copy(d,SettingsPath);}LoadConfig();Log("服务端已安装或更新。");}
 async Task StopServer(){CheckPaths();var servers=Servers();if(servers.Count==0){Log("没有发现由本工具目录启动的服务端进程。");return;}
 // The REST path is tried only when the loaded INI has RESTAPIEnabled set to True,
 // case-insensitively.
 bool api=ini!=null&&ini.Get("RESTAPIEnabled","").Equals("True",StringComparison.OrdinalIgnoreCase);
 // The save call and a 3-second pause come before shutdown so the world is written first. The loop
 // polls every second and returns only once all found processes have exited. It logs a reminder at
 // i = 8, 16 and so on.
 if(api){try{await Api("save","{}");await Task.Delay(3000);await Api("shutdown","{\"waittime\":0,\"message\":\"Shutting down\"}");}catch(Exception e){Log("REST API 停服失败，服务端可能已经退出："+e.Message);}}else Log("REST API 不可用；若服务端仍在运行，请调整世界或等待服务端自行退出。");for(int i=0;;i++){bool all=true;foreach(var p in servers)all&=p.HasExited;if(all)break;await Task.Delay(1000);if(i>0&&i%8==0)Log("等待游戏确认退出并保存…");}
 foreach(var p in servers)p.Dispose();
}
 /// <summary>
 /// Walks the tree recursively and throws on the first reparse point, whether the folder itself, a
 /// file or a subfolder, which each recursive call checks first.
 /// </summary>
 static void NoLinks(string d){if((File.GetAttributes(d)&FileAttributes.ReparsePoint)!=0)throw new Exception("备份不支持链接目录："+d);foreach(string f in Directory.GetFiles(d))if((File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0)throw new Exception("备份不支持链接文件："+f);foreach(string x in Directory.GetDirectories(d))NoLinks(x);}
 void Diagnose(){var sb=new StringBuilder();sb.AppendLine("游戏连接：服务器公网 IP:"+port.Value);sb.AppendLine("云安全组 / 路由器需要放行 UDP "+port.Value);sb.AppendLine("管理 REST 端口不要映射到公网。以下结果仅说明本机情况。\n");
 // Only interfaces that are up are listed. MTU is wrapped in try because an interface without IPv4
 // can throw there.
 foreach(var n in NetworkInterface.GetAllNetworkInterfaces().Where(x=>x.OperationalStatus==OperationalStatus.Up)){sb.AppendLine(n.Name);foreach(var a in n.GetIPProperties().UnicastAddresses.Where(x=>x.Address.AddressFamily==AddressFamily.InterNetwork))sb.AppendLine("  IPv4: "+a.Address);try{sb.AppendLine("  MTU: "+n.GetIPProperties().GetIPv4Properties().Mtu);}catch{}}
 // Lists local UDP listeners only; nothing here probes reachability from outside.
 sb.AppendLine("\n本机监听 UDP：");foreach(var e in IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners())sb.AppendLine(e.ToString());sb.AppendLine("\n本工具不自动修改 MTU。进程启动和本机监听均不等同公网可连接。");diag.Text=sb.ToString();}
 public void TestConfig(Action<bool,string> check,string fixture){opt.Root=fixture;opt.Steam=Path.Combine(fixture,"SteamCMD");rootBox.Text=opt.Root;steamBox.Text=opt.Steam;Directory.CreateDirectory(fixture);string d=Path.Combine(fixture,"DefaultPalWorldSettings.ini");
 // The fixture has six keys, including a nested tuple value and an unknown future key, plus
 // comment lines before and after.
 File.WriteAllText(d,"; heading\n[/Script/Pal.PalGameWorldSettings]\nOptionSettings=(ServerName=\"测试服务器\",ServerPlayerMaxNum=12,ExpRate=1.0,AdminPassword=\"\",CrossplayPlatforms=(Steam,Xbox),FutureParameter=42)\n; tail");
 LoadConfig();check(grid.Rows.Count==6,"load all default and future parameters");check(players.Value==12,"load player count from INI");
 // The settings file does not exist yet, so `loaded` and the disk text are both empty and the
 // first save passes the outside-edit check.
 Save();check(File.Exists(SettingsPath),"initialize missing settings from installed defaults");
 string before=File.ReadAllText(SettingsPath);raw.Text="changed";bool rejected=false;try{Save();}catch{rejected=true;}check(rejected&&File.ReadAllText(SettingsPath)==before,"unapplied raw edits cannot overwrite settings");
 // rawDirty is cleared by hand so that the next save tests grid edits alone.
 rawDirty=false;LoadConfig();var row=grid.Rows.Cast<DataGridViewRow>().First(r=>Convert.ToString(r.Cells[2].Value)=="ExpRate");row.Cells[3].Value="2.5";Save();
 Ini saved=Ini.Parse(File.ReadAllText(SettingsPath));check(saved.Get("ExpRate","")=="2.5"&&saved.Get("FutureParameter","")=="42"&&saved.Get("CrossplayPlatforms","")=="(Steam,Xbox)","form save preserves future and nested values");check(saved.Text.StartsWith("; heading")&&saved.Text.EndsWith("; tail"),"form save preserves file comments");
 // Appending to the file makes the disk text differ from `loaded`, so Save must throw and keep the
 // appended line.
 File.AppendAllText(SettingsPath,"\n; external change");rejected=false;try{Save();}catch{rejected=true;}check(rejected&&File.ReadAllText(SettingsPath).EndsWith("; external change"),"concurrent external edits rejected");}
 string UpdateConfigPath=>Path.Combine(home,"update-settings.json");
 /// <summary>
 /// Unreadable JSON is logged and the current updateCfg kept; a JSON null becomes fresh defaults.
 /// </summary>
 void BuildUpdates(){try{if(File.Exists(UpdateConfigPath))updateCfg=UpdateProtocol.Json().Deserialize<UpdateSettings>(File.ReadAllText(UpdateConfigPath))??new UpdateSettings();}catch(Exception ex){Log("更新配置读取失败："+ex.Message);}
 var p=Stack(Page("软件更新"));Label(p,"RENNOVO · 软件自动更新",20);Label(p,"当前版本 1.2.0（构建 120）。仅替换开服工具程序，保留服务端、模组、存档和配置。\n首次接入：在更新网站后台“客户端接入”复制公钥，粘贴到这里并保存。",10);
 updateUrl=Field(p,"更新网站",updateCfg.Url);updateKey=Field(p,"网站签名公钥（完整 RSAKeyValue）",updateCfg.PublicKey);updateKey.Multiline=true;updateKey.Height=90;
 updateChannel=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=180};updateChannel.Items.AddRange(new object[]{"stable","beta"});updateChannel.SelectedItem=updateCfg.Channel;p.Controls.Add(updateChannel);
 autoUpdateCheck=new CheckBox{Text="启动后及每 6 小时自动检查更新",Checked=updateCfg.AutoCheck,AutoSize=true};autoUpdateInstall=new CheckBox{Text="空闲时自动安装（服务端关闭、无未保存修改时）",Checked=updateCfg.AutoInstall,AutoSize=true};p.Controls.Add(autoUpdateCheck);p.Controls.Add(autoUpdateInstall);
 var r=Row(p);Button(r,"保存接入设置",()=>Sync(()=>{SaveUpdateSettings();Log("更新接入设置已保存。");}),false);Button(r,"检查更新",()=>CheckUpdate(false),false);Button(r,"下载并安装更新",()=>InstallUpdate(false),true);
 updateInfo=new TextBox{Multiline=true,ReadOnly=true,Width=820,Height=150,ScrollBars=ScrollBars.Vertical,Text="尚未检查更新。网站部署并配置公钥后即可使用。"};p.Controls.Add(updateInfo);
 // The 5-second timer passes itself to OnUpdateTimer.
 var timer=new System.Windows.Forms.Timer{Interval=5000};timer.Tick+=(s,e)=>OnUpdateTimer(timer);timer.Start();}
 /// <summary>
 /// The key is checked in a non-persisted CSP. It must be public-only and at least 2048 bits; an
 /// empty key skips the check.
 /// </summary>
 void SaveUpdateSettings(){UpdateProtocol.Site(updateUrl.Text.Trim(),false);string key=updateKey.Text.Trim();if(key.Length>0){using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(key);if(!rsa.PublicOnly)throw new Exception("请填写公钥，不要填写私钥。");if(rsa.KeySize<2048)throw new Exception("公钥长度不足。");}}
 // The trailing slash is trimmed and the channel falls back to stable. Clearing availableUpdate
 // drops any result found with the old settings.
 updateCfg=new UpdateSettings{Url=updateUrl.Text.Trim().TrimEnd('/'),PublicKey=key,Channel=(string)updateChannel.SelectedItem??"stable",AutoCheck=autoUpdateCheck.Checked,AutoInstall=autoUpdateInstall.Checked};File.WriteAllText(UpdateConfigPath,UpdateProtocol.Json().Serialize(updateCfg));availableUpdate=null;}
 }
}
