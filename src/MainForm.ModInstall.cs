/*
 * Imports Palworld server mods from local folders or SteamCMD workshop downloads into the
 * configured workshop root, and starts the server. ImportMods and DownloadMod both end in
 * ImportPackages, which validates every package before any copy and backs up once before copying.
 * DownloadMod first ensures SteamCMD exists and moves any older cache aside. It restores that
 * cache if the download fails before a new cache folder is left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PalworldHost {
    public partial class MainForm:Form{
        /// <summary>
        /// The dialog opens on the default Steam workshop folder for app 1623730, and a null id
        /// makes ImportPackages work out each source id on its own.
        /// </summary>
        async Task ImportMods(){RequireModStopped();using(var dialog=new FolderBrowserDialog()){dialog.Description="选择含 Info.json 的模组文件夹，或 Steam 的 steamapps\\workshop\\content\\1623730 目录";dialog.SelectedPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),@"Steam\steamapps\workshop\content\1623730");if(dialog.ShowDialog()!=DialogResult.OK)return;var packages=ModFiles.FindPackages(dialog.SelectedPath);await ImportPackages(packages,null);}}
        /// <summary>
        /// Every package is read and checked before BackupBeforeMods and the first copy, so a
        /// duplicate name or an all-skipped batch stops with nothing written. If id is null, a
        /// folder named only by 1 to 20 digits is used as the source id, for example "123456".
        /// Otherwise the Info.json workshop id is used. An import with an unchanged version number
        /// still proceeds, but a warning is logged.
        /// </summary>
        async Task ImportPackages(List<string> packages,string id){if(packages.Count==0)throw new Exception("没有找到 Info.json。请导入官方模组包；裸 PAK / DLL 不会被自动部署。");if(packages.Count>100)throw new Exception("一次最多导入 100 个模组，请分批选择。");RequireModStopped();var found=packages.Select(ModFiles.Read).ToList();var skipped=found.Where(m=>m.Error!=null||!m.Server).ToList();var importable=found.Where(m=>m.Error==null&&m.Server).ToList();if(importable.GroupBy(m=>m.Package).Any(g=>g.Count()>1))throw new Exception("导入源含重复包名，请保留一个版本。");if(importable.Count==0)throw new Exception(string.Join("\n",skipped.Select(m=>m.Package+"："+(m.Error??"仅客户端模组"))));await BackupBeforeMods();string root=ModSettings.Load(opt.Root).Workshop;int imported=0;foreach(var m in importable){Token.ThrowIfCancellationRequested();var sourceId=id??(Regex.IsMatch(Path.GetFileName(m.Folder),@"^\d{1,20}$")?Path.GetFileName(m.Folder):m.WorkshopId);var old=ModFiles.Scan(root).FirstOrDefault(x=>x.Info!=null&&x.Package==m.Package);await Task.Run(()=>ModFiles.Import(m.Folder,root,ModBackups,sourceId));if(old!=null&&old.Info.Version==m.Info.Version)Log(m.Package+" 的版本号未变化，游戏可能不会重新部署；请核对作者发布的版本。");imported++;Log("已导入 "+m.Package+" "+m.Info.Version);}RefreshMods();modTabs.SelectedIndex=1;var message="已导入 "+imported+" 个模组；新模组默认不启用。";if(skipped.Count>0)message+="\n已跳过："+string.Join("\n",skipped.Select(m=>m.Package+"："+(m.Error??"仅客户端")));localDetail.Text=message;Log(message);}
/// <summary>
/// An existing steamcmd.exe skips the download. Entries with an empty Name are directory entries
/// and are skipped, and the rest are overwritten.
/// </summary>
async Task EnsureSteamCmd(){Directory.CreateDirectory(opt.Steam);var exe=Path.Combine(opt.Steam,"steamcmd.exe");if(File.Exists(exe))return;Log("准备 SteamCMD，失败将自动重试。");var zipPath=Path.Combine(opt.Steam,"steamcmd.zip");await Download("https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip",zipPath);using(var zip=ZipFile.OpenRead(zipPath))foreach(var entry in zip.Entries){if(entry.Name=="")continue;var target=ModFiles.Inside(opt.Steam,entry.FullName);Directory.CreateDirectory(Path.GetDirectoryName(target));entry.ExtractToFile(target,true);}if(!File.Exists(exe))throw new Exception("SteamCMD 压缩包中缺少 steamcmd.exe。");}
/// <summary>
/// An empty account means anonymous login. A non-empty account must be 1 to 64 characters of
/// letters, digits, or _ @ . - only, which rules out spaces.
/// </summary>
async Task DownloadMod(bool enable){RequireModStopped();var id=SelectedWorkshopId();var account=steamAccount.Text.Trim();if(account!=""&&!Regex.IsMatch(account,@"^[A-Za-z0-9_@.\-]{1,64}$"))throw new Exception("Steam 账号格式无效。这里只填写账号，不能填写密码。");var selected=await SteamWorkshop.Detail(id,Token);
modDetail.Text="正在下载："+selected.Title+"\n请查看运行日志；失败后自动重试，最多 3 次。";
await EnsureSteamCmd();
var cache=Path.Combine(opt.Steam,@"steamapps\workshop\content\1623730",id);
string previousCache=null;
// The old cache is moved to a timestamped folder rather than deleted. It is moved back only if the
// download or import fails and no new cache folder exists.
if(Directory.Exists(cache)){ModFiles.NoLink(cache);previousCache=Path.Combine(opt.Steam,"PalhostCacheBackups",id+"_"+Stamp());Directory.CreateDirectory(Path.GetDirectoryName(previousCache));Directory.Move(cache,previousCache);}
try{
await Transfer.Retry("下载模组 "+id,async attempt=>{
// Each attempt starts from an empty cache path, so leftovers from a failed try cannot pass the
// Info.json check.
if(Directory.Exists(cache)){string partial=Path.Combine(opt.Steam,"PalhostCacheBackups",id+"_partial_"+Stamp());Directory.CreateDirectory(Path.GetDirectoryName(partial));Directory.Move(cache,partial);}
// Only log bytes written after this offset are read back, so errors from earlier runs are ignored.
var workshopLog=Path.Combine(opt.Steam,"logs","workshop_log.txt");long logStart=File.Exists(workshopLog)?new FileInfo(workshopLog).Length:0L;
var withAccount=account!="";if(withAccount)Log("请在 SteamCMD 窗口输入密码 / Steam Guard 验证码。工具不保存密码。");
var output=await Transfer.Steam(Path.Combine(opt.Steam,"steamcmd.exe"),"+login "+(withAccount?account:"anonymous")+" +workshop_download_item 1623730 "+id+" validate +quit",opt.Steam,withAccount,Log,Token,45,8);
// Permission-type failures are thrown as PermanentFailure, while a plain missing file is thrown as
// IOException. This keeps the two kinds of failure apart for Transfer.Retry.
if(!File.Exists(Path.Combine(cache,"Info.json"))){var delta=ReadLogDelta(workshopLog,logStart);if(Regex.IsMatch(delta,"Missing decryption key|No subscription|No workshop depot defined",RegexOptions.IgnoreCase))throw new PermanentFailure("Steam 当前登录身份无法获取此模组内容。请填写拥有帕鲁的 Steam 账号下载，或在 Steam 订阅后导入；没有继续重试权限错误。");if(withAccount)throw new PermanentFailure("账号下载未完成，请检查 SteamCMD 窗口中的登录或权限提示，或通过 Steam 订阅后导入。");if(Regex.IsMatch(output,"not logged|No subscription|Access Denied|Insufficient privilege",RegexOptions.IgnoreCase))throw new PermanentFailure("Steam 未提供模组文件。请填写有权限的 Steam 账号重试，或在 Steam 订阅后使用文件夹导入。");throw new IOException("未找到下载完成的 Info.json。请查看 SteamCMD 日志；不要把缓存误认为下载成功。");}
var downloaded=ModFiles.Read(cache);if(downloaded.Error!=null)throw new PermanentFailure("模组包无效："+downloaded.Error);if(!downloaded.Server)throw new PermanentFailure("模组下载完成，但作者没有声明服务端支持。文件保留在 SteamCMD 缓存，未安装 / 启用。");
},Log,Token,3,5);
await ImportPackages(new List<string>{cache},id);
// The new package is appended to the active list and reordered by EnableOrder. If enabling fails,
// the import is kept and the list is refreshed before rethrowing.
if(enable){var settings=ModSettings.Load(opt.Root);var installed=ModFiles.Read(cache);try{var next=ModFiles.EnableOrder(settings.Active.Concat(new[]{installed.Package}),ModFiles.Scan(settings.Workshop));settings.Save(true,next,ModBackups);RefreshMods();Log("已下载并启用 "+installed.Package+"。点击“应用并启动服务器”后生效。");}catch(Exception e){RefreshMods();throw new Exception("下载和导入已完成，但尚未启用："+e.Message);}}
}catch{if(previousCache!=null&&!Directory.Exists(cache))Directory.Move(previousCache,cache);throw;}}
/// <summary>
/// The game is installed only when PalServer.exe is missing from the root folder.
/// </summary>
async Task LaunchAll(){Save();if(!File.Exists(Path.Combine(opt.Root,"PalServer.exe")))await InstallGame();await StartServer();}
}
}
