/*
 * Validates, copies, unpacks and installs mod packages that carry an Info.json, and edits the
 * server's PalModSettings.ini. Read checks one package folder and stores any failure in
 * LocalMod.Error instead of throwing. Scan, Import, EnableOrder and Missing all build on Read's
 * result. Path safety comes from Inside and NoLink: they reject traversal, reserved device names,
 * escapes from a root and reparse points, and CopyTree, Extract and Import send their target paths
 * through them. ModSettings keeps the ini text it loaded, and Save refuses to write if the file on
 * disk no longer matches that text.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace PalworldHost {
 public class InstallRule { public string Type { get; set; } public bool IsServer { get; set; } public string[] Targets { get; set; } }
 public class ModInfo { public string ModName { get; set; } public string PackageName { get; set; } public string Version { get; set; } public string Author { get; set; } public string[] Dependencies { get; set; } public InstallRule[] InstallRule { get; set; } public int? MinRevision { get; set; } }
 /// <summary>
 /// Error is set when Read failed. Info can still be non-null in that case, because a check after
 /// deserialization may be the one that failed.
 /// </summary>
 public class LocalMod {
  public string Folder, Error; public ModInfo Info; public string WorkshopId = "";
  /// <summary>
  /// Falls back to the folder name when Info.json could not be read, so unreadable packages still
  /// have a key for display and matching.
  /// </summary>
  public string Package { get { return Info == null ? Path.GetFileName(Folder) : Info.PackageName; } }
  /// <summary>
  /// True as soon as any one install rule has IsServer set; a missing rule array gives false.
  /// </summary>
  public bool Server { get { return Info!=null && Info.InstallRule!=null && Info.InstallRule.Any(r=>r!=null && r.IsServer); } }
 }
 public static class ModFiles {
   /// <summary>
   /// Allows JSON text up to 16 MiB and nesting 64 levels deep.
   /// </summary>
   public static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=16777216,RecursionLimit=64};}
   /// <summary>
   /// Accepts only ASCII letters and digits, 1 to 128 characters, so "Mod-1", the empty string and
   /// null all fail.
   /// </summary>
   public static bool PackageValid(string s){return s!=null && Regex.IsMatch(s,"^[A-Za-z0-9]{1,128}$");}
   /// <summary>
   /// Walks from the full path up to the drive root, for example C:\a\b, then C:\a, then C:\, where
   /// GetDirectoryName returns null and the loop ends. Parts that do not exist yet are skipped, so
   /// the check can run before a target is created.
   /// </summary>
   public static void NoLink(string path){
    for(string current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)){
      if((Directory.Exists(current)||File.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new Exception("不支持链接路径："+current);
    }
   }
   public static string Inside(string root, string relative){
     // A colon is refused, which covers drive-relative forms such as "C:x" and alternate data
     // streams.
     if(string.IsNullOrEmpty(relative)||Path.IsPathRooted(relative)||relative.IndexOf(':')>=0||relative.IndexOf('\0')>=0) throw new Exception("无效的模组路径："+relative);
     string n=relative.Replace('/', '\\');
     var parts=n.Split('\\');
     // Segments are checked one by one: "..", names ending in a space or a dot (a lone "." is
     // allowed), and device names even with an extension, such as "nul.txt", are rejected.
     if(parts.Any(x=>x==".."||x.EndsWith(" ")||(x.EndsWith(".")&&x!=".")||Regex.IsMatch(x,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",RegexOptions.IgnoreCase))) throw new Exception("模组路径不安全："+relative);
     // The separator is added so that root D:\W does not accept D:\Wx\file. A relative path of
     // just "." resolves to the root itself, lacks the trailing separator, and is therefore
     // rejected.
     string rootPrefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar, full=Path.GetFullPath(Path.Combine(root,relative));
     if(!full.StartsWith(rootPrefix,StringComparison.OrdinalIgnoreCase)) throw new Exception("模组文件超出了目标目录。");
     NoLink(full);
     return full;
   }
   /// <summary>
   /// GetFullPath runs before the try block. Every later validation failure becomes m.Error, so
   /// callers must check Error rather than catch an exception.
   /// </summary>
   public static LocalMod Read(string folder){
     var m=new LocalMod{Folder=Path.GetFullPath(folder)};
     try{
       // The 1 MiB size limit is checked before the file is read into memory.
       NoLink(folder); string p=Path.Combine(folder,"Info.json"); if(!File.Exists(p))throw new Exception("缺少 Info.json；需要官方模组包，不能直接导入裸 PAK / DLL。"); if(new FileInfo(p).Length>1048576)throw new Exception("Info.json 过大。");
       m.Info=Json().Deserialize<ModInfo>(File.ReadAllText(p));
       if(m.Info==null||!PackageValid(m.Info.PackageName))throw new Exception("PackageName 必须是 1–128 位英文字母或数字。");
       if(m.Info.InstallRule==null||m.Info.InstallRule.Length==0)throw new Exception("没有 InstallRule 安装规则。");
       // Each target must already exist inside the package, as either a file or a directory, and
       // must pass Inside's path rules.
       foreach(var r in m.Info.InstallRule){ if(r==null||!new[]{"UE4SS","Lua","Paks","PalSchema","LogicMods"}.Contains(r.Type))throw new Exception("未知安装规则类型。"); if(r.Targets==null||r.Targets.Length==0)throw new Exception("安装规则未声明 Targets。"); foreach(var t in r.Targets){var f=Inside(folder,t); if(!File.Exists(f)&&!Directory.Exists(f)){throw new Exception("安装规则引用的内容不存在："+t);} } }
       foreach(var d in(m.Info.Dependencies??new string[0])) if(!PackageValid(d))throw new Exception("依赖名称无效："+d);
       // The optional sidecar only supplies a WorkshopId of 1 to 20 digits. Any other value leaves
       // it as "", and a parse failure here also ends up in Error.
       string src=Path.Combine(folder,".palhost-source.json"); if(File.Exists(src)){var meta=Json().Deserialize<Dictionary<string,string>>(File.ReadAllText(src)); if(meta.ContainsKey("WorkshopId")&&Regex.IsMatch(meta["WorkshopId"],"^\\d{1,20}$"))m.WorkshopId=meta["WorkshopId"];}
     }catch(Exception e){m.Error=e.Message;}
     return m;
   }
   /// <summary>
   /// Looks only at direct subfolders that contain Info.json. A root that does not exist gives an
   /// empty list.
   /// </summary>
   public static List<LocalMod> Scan(string root){
    NoLink(root); var r=new List<LocalMod>();
    if(Directory.Exists(root)) foreach(var d in Directory.GetDirectories(root)) if(File.Exists(Path.Combine(d,"Info.json")))r.Add(Read(d));
    return r; }
   /// <summary>
   /// Runs CopyTree on the thread pool; its exceptions surface through the returned task.
   /// </summary>
   public static System.Threading.Tasks.Task CopyAsync(string source,string dest){return System.Threading.Tasks.Task.Run(()=>CopyTree(source,dest));}
   /// <summary>
   /// Equal paths count as within; trailing separators are trimmed, so D:\A\ equals D:\A, and the
   /// comparison ignores case. D:\AB is not within D:\A.
   /// </summary>
   public static bool IsWithin(string path,string root){string p=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar), rr=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);return p.Equals(rr,StringComparison.OrdinalIgnoreCase)||p.StartsWith(rr+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}
   public static void CopyTree(string source,string dest){
     // A destination inside the source would be listed and copied into itself, so it is refused up
     // front.
     if(IsWithin(dest,source)) throw new Exception("复制目标不能位于源模组目录内。");
     NoLink(source); NoLink(dest);
     Directory.CreateDirectory(dest);
    // Passing false to File.Copy makes an existing file at the destination throw instead of being
    // overwritten.
    foreach(var f in Directory.GetFiles(source)){NoLink(f);File.Copy(f,Inside(dest,Path.GetFileName(f)),false);}
    foreach(var d in Directory.GetDirectories(source))CopyTree(d,Inside(dest,Path.GetFileName(d)));
   }
  /// <summary>
  /// Entries are extracted one at a time, so an exception partway through leaves the earlier
  /// entries on disk.
  /// </summary>
  public static void Extract(string zip,string dest){
    NoLink(dest);
    Directory.CreateDirectory(dest);
    long total=0;
    var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    using(var archive=ZipFile.OpenRead(zip)){
      if(archive.Entries.Count>50000)throw new Exception("压缩包文件数量超过 50000。");
      foreach(var e in archive.Entries){
        // The upper 16 bits hold the Unix mode. For example, 0120777 masked with 0xF000 gives
        // 0xA000, the symbolic-link file type.
        if(((e.ExternalAttributes>>16)&0xF000)==0xA000)throw new Exception("不接受包含符号链接的压缩包。");
        // Trimming the trailing slash lets directory entries such as "a/" resolve and deduplicate
        // the same way as files.
        string target=Inside(dest,e.FullName.TrimEnd('/','\\'));
        if(!seen.Add(target))throw new Exception("压缩包包含重复路径。");
        total+=e.Length;
        // The limit counts the declared uncompressed sizes, added up before each entry is written.
        if(total>2147483648L)throw new Exception("解压内容超过 2GB，请解压后使用文件夹导入。");
        // An entry with an empty Name is a directory entry.
        if(e.Name==""){Directory.CreateDirectory(target);continue;}
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        e.ExtractToFile(target,false);
      }
    }
  }
  /// <summary>
  /// Checks every file and folder under the tree for reparse points. Import runs it before a
  /// recursive delete.
  /// </summary>
  public static void CheckTree(string folder){
    NoLink(folder);
    foreach(string f in Directory.GetFiles(folder))NoLink(f);
    foreach(string d in Directory.GetDirectories(folder))CheckTree(d);
  }
  /// <summary>
  /// Stops descending at the first folder that has Info.json, so packages nested inside another
  /// package are not returned.
  /// </summary>
  public static List<string> FindPackages(string root){
    NoLink(root);
    if(File.Exists(Path.Combine(root,"Info.json")))return new List<string>{root};
    var result=new List<string>();
    foreach(string d in Directory.GetDirectories(root))result.AddRange(FindPackages(d));
    return result;
  }
  /// <summary>
  /// Import copies the source into staging, checks the copy, backs up and moves aside any installed
  /// copy with the same package name, then moves the staged copy into place. It returns the final
  /// folder.
  /// </summary>
  public static string Import(string source,string workshop,string backupRoot,string workshopId){
     var incoming=Read(source);
     if(incoming.Error!=null)throw new Exception(incoming.Error);
     if(!incoming.Server)throw new Exception("此模组未声明 IsServer=true，不支持专用服务器。请在游戏客户端安装。");
     NoLink(workshop);NoLink(backupRoot);
     if(IsWithin(backupRoot,workshop)||IsWithin(backupRoot,source))throw new Exception("请将管理器及模组备份目录移出 Workshop / 源模组，避免递归备份。");
     // A drive root such as D:\ has no parent, so GetDirectoryName returns null or empty here.
     string parent=Path.GetDirectoryName(Path.GetFullPath(workshop));
     if(string.IsNullOrEmpty(parent))throw new Exception("模组目录不能直接使用磁盘根目录。");
     // Staging sits next to the Workshop folder so that it stays on the same volume, which
     // Directory.Move requires.
     string staging=Path.Combine(parent,".PalhostStaging");
     if(IsWithin(staging,source))throw new Exception("源模组不能包含导入暂存目录。");
     string temp=Path.Combine(staging,"new_"+Guid.NewGuid().ToString("N"));
     Directory.CreateDirectory(backupRoot);
     // A failed import removes its staging copy.
     try{
     CopyTree(source,temp);
     // Reading the copy again catches a source that changed while it was being copied.
     var copied=Read(temp); if(copied.Error!=null)throw new Exception(copied.Error);
     if(copied.Package!=incoming.Package||!copied.Server)throw new Exception("源模组在复制期间被修改，请重新导入。");
     if(!string.IsNullOrEmpty(workshopId))File.WriteAllText(Path.Combine(temp,".palhost-source.json"),Json().Serialize(new Dictionary<string,string>{{"WorkshopId",workshopId}}),new UTF8Encoding(false));
     // An installed package can live in a folder whose name differs from its PackageName, so it is
     // matched by package name, not by folder.
     var existing=Scan(workshop).Where(x=>x.Info!=null&&x.Package==incoming.Package).ToList();
     if(existing.Count>1)throw new Exception("发现多个同包名模组，请先处理重复包："+incoming.Package);
     string destination=existing.Count==1?existing[0].Folder:Inside(workshop,incoming.Package),previous=null;
     if(Path.GetFullPath(source).Equals(Path.GetFullPath(destination),StringComparison.OrdinalIgnoreCase))throw new Exception("源目录已经是当前安装目录，请直接刷新或启用。");
     if(Directory.Exists(destination)){
       // A folder named after the package that holds no matching package is treated as a conflict
       // and is left alone.
       if(existing.Count==0)throw new Exception("目标目录被其他内容占用："+destination);
       string backup=Path.Combine(backupRoot,"replaced_"+incoming.Package+"_"+Guid.NewGuid().ToString("N"));
       // The full backup is copied before the move aside, so a copy failure leaves the installed
       // mod in place.
       CopyTree(destination,backup);
       previous=Path.Combine(staging,"previous_"+Guid.NewGuid().ToString("N"));
       Directory.Move(destination,previous);
     }
     // If the move fails and nothing ended up at the destination, the previous copy is moved back
     // before the error is rethrown.
     try{Directory.CreateDirectory(workshop);Directory.Move(temp,destination);}catch{if(previous!=null&&!Directory.Exists(destination))Directory.Move(previous,destination);throw;}
     // Cleanup errors are swallowed so that an install which already succeeded is not reported as
     // failed; the old copy then stays under staging.
     if(previous!=null){try{if(IsWithin(previous,staging)&&previous!=staging){CheckTree(previous);Directory.Delete(previous,true);} }catch{}}
     return destination;
     }catch{if(Directory.Exists(temp))Directory.Delete(temp,true);throw;}
  }
   /// <summary>
   /// Depth-first walk that emits each package after its dependencies, once each. For example, with
   /// A depending on B and B on C, wanted [A] gives C, B, A. It throws on a cycle, a missing
   /// package, a duplicate package, a Read error, or a package without server support.
   /// </summary>
   public static List<string> EnableOrder(IEnumerable<string> wanted,List<LocalMod> mods){
     // Grouping is case-sensitive, so "Abc" and "abc" are separate packages.
     var all=mods.Where(x=>x.Info!=null).GroupBy(x=>x.Package,StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.ToList(),StringComparer.Ordinal);
     var output=new List<string>();var visiting=new HashSet<string>();var done=new HashSet<string>();Action<string> visit=null;
     visit=k=>{
       if(done.Contains(k))return;if(!visiting.Add(k))throw new Exception("模组存在循环依赖："+k);
       if(!all.ContainsKey(k))throw new Exception("缺少依赖 / 模组："+k+"。请搜索下载或导入后重试。");
       if(all[k].Count!=1)throw new Exception("重复包名："+k);
       var m=all[k][0];if(m.Error!=null)throw new Exception(k+"："+m.Error);if(!m.Server)throw new Exception(k+" 不支持服务端。");
       foreach(var d in m.Info.Dependencies??new string[0])visit(d);visiting.Remove(k);done.Add(k);output.Add(k);
     };foreach(var id in wanted)visit(id);return output;
   }
  /// <summary>
  /// Collects dependency names that no valid mod provides, following dependencies through every
  /// level, each name once, in the order found. The seen set stops cycles, and unlike EnableOrder
  /// nothing here throws.
  /// </summary>
  public static List<string> Missing(LocalMod m,List<LocalMod> all){var result=new List<string>();var seen=new HashSet<string>();Action<LocalMod> visit=null;visit=x=>{if(x.Info==null||!seen.Add(x.Package))return;foreach(var d in x.Info.Dependencies??new string[0]){var v=all.FirstOrDefault(y=>y.Info!=null&&y.Package==d);if(v==null){if(!result.Contains(d))result.Add(d);}else visit(v);}};visit(m);return result;}
 }
 public class ModSettings {
  public string PathName, ServerRoot, Original = ""; public bool Enabled; public string Workshop; public List<string> Active = new List<string>();
  /// <summary>
  /// Starts from default paths under the server. Only keys inside [PalModSettings] are read, lines
  /// starting with ; or # are skipped, and a second section with that name throws.
  /// </summary>
  public static ModSettings Load(string server){
    var s = new ModSettings { PathName=Path.Combine(server,"Mods\\PalModSettings.ini"), ServerRoot=server, Workshop=Path.Combine(server,"Mods\\Workshop") };
    ModFiles.NoLink(s.PathName);
    s.Original = File.Exists(s.PathName)?File.ReadAllText(s.PathName):"";
    bool section=false;int sections=0;var seen=new HashSet<string>();
    foreach(string line in s.Original.Replace("\r","").Split('\n')){var t=line.Trim();if(t.StartsWith("[")&&t.EndsWith("]")){section=t.Equals("[PalModSettings]",StringComparison.OrdinalIgnoreCase);if(section&&++sections>1)throw new Exception("模组配置包含重复的 [PalModSettings]。");continue;}if(!section||t.StartsWith(";")||t.StartsWith("#"))continue;int i=t.IndexOf('=');if(i<0)continue;string key=t.Substring(0,i).Trim();string v=t.Substring(i+1).Trim();
       // Each ActiveModList line adds one package; repeated names are kept once, in first-seen
       // order.
       if(key.Equals("ActiveModList",StringComparison.OrdinalIgnoreCase)){if(!ModFiles.PackageValid(v))throw new Exception("ActiveModList 包名无效："+v);if(!s.Active.Contains(v))s.Active.Add(v);continue;}
       if(key.Equals("bGlobalEnableMod",StringComparison.OrdinalIgnoreCase)||key.Equals("WorkshopRootDir",StringComparison.OrdinalIgnoreCase)){
        if(!seen.Add(key.ToLowerInvariant()))throw new Exception("模组配置包含重复项："+key);
        if(key.Equals("bGlobalEnableMod",StringComparison.OrdinalIgnoreCase)){bool b;if(!bool.TryParse(v,out b))throw new Exception("模组全局开关必须是 true/false。");s.Enabled=b;}
        else if(v!=""){v=v.Trim('"');s.Workshop=Path.GetFullPath(Path.IsPathRooted(v)?v:Path.Combine(server,v));}
       }}
   ModFiles.NoLink(s.Workshop);
   return s; }
  /// <summary>
  /// Keeps every line verbatim except bGlobalEnableMod and ActiveModList inside the section. The
  /// new values go at the end of that section, just before the next header, or at the end of the
  /// file; a header is appended if none exists. Lines are joined with CRLF.
  /// </summary>
  public string Render(bool enabled,IEnumerable<string> active){string[] lines=Original.Replace("\r","").Split('\n');var result=new List<string>();bool section=false,found=false,written=false;
    // Distinct drops repeated names; any invalid name throws before anything is saved.
    Action writeOurs=delegate{result.Add("bGlobalEnableMod="+(enabled?"true":"false"));foreach(var id in active.Distinct()){if(!ModFiles.PackageValid(id))throw new Exception("无效包名："+id);result.Add("ActiveModList="+id);}written=true;};
    foreach(var line in lines){var t=line.Trim();if(t.StartsWith("[")&&t.EndsWith("]")){if(section&&!written)writeOurs();section=t.Equals("[PalModSettings]",StringComparison.OrdinalIgnoreCase);found|=section;result.Add(line);continue;}
      if(section&&Regex.IsMatch(t,"^(bGlobalEnableMod|ActiveModList)\\s*=",RegexOptions.IgnoreCase))continue;result.Add(line);
    }
    if(!found){result.Add("[PalModSettings]");}
    if(!written)writeOurs();
    return string.Join("\r\n",result);
  }
  /// <summary>
  /// Compares the file with the text seen at Load. Original is not refreshed afterwards, so a
  /// second Save on the same instance fails once the file has changed.
  /// </summary>
  public void Save(bool enabled,IEnumerable<string> active,string backups){
    ModFiles.NoLink(PathName);string current=File.Exists(PathName)?File.ReadAllText(PathName):"";if(current!=Original)throw new Exception("模组配置已被其他程序修改，请刷新后重试。");
    // The timestamp plus a GUID keeps each backup name unique.
    Directory.CreateDirectory(backups);if(File.Exists(PathName))File.Copy(PathName,Path.Combine(backups,"PalModSettings_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N")+".ini"));
    MainForm.Atomic(PathName,Render(enabled,active));
  }
  /// <summary>
  /// Adds the package after its dependencies, in the order ModFiles.EnableOrder gives, and switches the global flag on.
  /// </summary>
  public void EnableWithDependencies(string package,List<LocalMod> mods){foreach(var k in ModFiles.EnableOrder(new[]{package},mods))if(!Active.Contains(k))Active.Add(k);Enabled=true;}
  /// <summary>
  /// Only the global flag goes off; the enabled list and the files stay.
  /// </summary>
  public void DisableAll(){Enabled=false;}
  /// <summary>
  /// Saves the current Enabled and Active values, with backups going to Mods\SettingsBackups under
  /// the server folder.
  /// </summary>
  public void Save(string server){Save(Enabled,Active,Path.Combine(server,"Mods","SettingsBackups"));}
 }
 public class WorkshopItem { public string Id,Title,Description=""; public string Author,AuthorId; }
}
