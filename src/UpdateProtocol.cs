/*
 * Checks a signed update manifest, unpacks the matching package into a staging folder and swaps
 * the listed program files into the install folder. Verify checks the envelope's RSA-SHA256
 * signature with the configured public key, then checks the release fields. Extract checks the
 * package against that release and writes each listed file to staging. ReplaceFiles copies staged
 * files over the install, with a backup and rollback. Apply runs these in order from a plan file,
 * waits for the process the plan names, then restarts the program and writes the outcome next to
 * the plan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PalworldHost {
 /// <summary>
 /// PublicKey must be RSA key XML for FromXmlString, and Channel must equal the release's channel
 /// exactly.
 /// </summary>
 public class UpdateSettings{ public string Url="https://updates.example"; public string PublicKey="";public string Channel="stable"; public bool AutoCheck=true;public bool AutoInstall=false; }
 public class UpdateEnvelope{ public string algorithm,payload,signature; }
 public class UpdateFile{public string path,sha256;public long size;}
 /// <summary>
 /// Here size and sha256 describe the whole package file, while files describe the entries inside
 /// it.
 /// </summary>
 public class UpdateRelease{public int schema,build;public string app_id,version,channel,notes,download_url,sha256;public long size;public UpdateFile[] files;}
 /// <summary>
 /// Pid names the process that must exit before any install file is replaced.
 /// </summary>
 public class UpdatePlan{public string Home,Package,Envelope;public int Pid;}

 public static class UpdateProtocol {
  /// <summary>
  /// Apply accepts a release only when its build is above 120, so an equal or lower build is
  /// refused.
  /// </summary>
  public const int Build=120;public const string AppId="palworld-host";
  /// <summary>
  /// Paths are matched case-sensitively, and the count also caps a release at two files.
  /// </summary>
  public static readonly string[] Allowed=new[]{"PalworldHost.exe", "PalworldHost.exe.config"};
  /// <summary>
  /// Each call builds a new serializer whose JSON limit is 2 MiB, that is 2,097,152 characters.
  /// </summary>
  public static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=2*1024*1024};}
  /// <summary>
  /// Produces 64 lowercase hex characters, the same form Hex accepts, so hashes compare with plain
  /// string equality.
  /// </summary>
  public static string Hash(string p){using(var s=File.OpenRead(p)){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}}
  public static Uri Site(string url,bool query=false){Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!="https"||!string.IsNullOrEmpty(u.UserInfo)||(!query&&!string.IsNullOrEmpty(u.Query))||!string.IsNullOrEmpty(u.Fragment))throw new Exception("更新网站必须使用 HTTPS 地址。");return u;}
  /// <summary>
  /// The signature is checked over the raw payload bytes before they are parsed, so no release
  /// field is read unverified.
  /// </summary>
  public static UpdateRelease Verify(string envelope,UpdateSettings cfg){Site(cfg.Url);if(string.IsNullOrWhiteSpace(cfg.PublicKey))throw new Exception("请先从网站后台复制更新签名公钥，并保存接入设置。");var e=Json().Deserialize<UpdateEnvelope>(envelope);if(e==null||e.algorithm!="RSA-SHA256")throw new Exception("不支持的签名格式。");
   var payload=Convert.FromBase64String(e.payload);if(payload.Length>1024*1024)throw new Exception("更新清单过大。");
   using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(cfg.PublicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(e.signature)))throw new Exception("更新签名无效，已拒绝下载。");}
   // 200L<<20 is 209,715,200 bytes. A release must list between one and two files.
   var r=Json().Deserialize<UpdateRelease>(Encoding.UTF8.GetString(payload));if(r==null||r.schema!=1||r.app_id!=AppId||r.channel!=cfg.Channel||r.build<=0||r.files==null||r.files.Length<1||r.files.Length>Allowed.Length||r.size<=0||r.size>200L<<20||!Hex(r.sha256))throw new Exception("更新清单不符合此软件的要求。");
   // The path may differ, but the scheme, host and port must match the configured site.
   var siteUri=Site(cfg.Url);var down=Site(r.download_url,true);if(siteUri.Scheme!=down.Scheme||siteUri.Host!=down.Host||siteUri.Port!=down.Port)throw new Exception("更新下载地址必须位于配置的网站。");
   // Duplicates are found case-insensitively, while membership in Allowed needs exact case.
   var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in r.files){if(f==null||!Allowed.Contains(f.path,StringComparer.Ordinal)||!paths.Add(f.path)||f.size<0||f.size>200L<<20||!Hex(f.sha256))throw new Exception("更新包包含不允许替换的文件。");}return r;}
  static bool Hex(string s){return s!=null&&Regex.IsMatch(s,"^[a-f0-9]{64}$");}
  /// <summary>
  /// The package's length and hash are checked before the zip is opened.
  /// </summary>
  public static void Extract(string package,UpdateRelease r,string stage){if(new FileInfo(package).Length!=r.size||Hash(package)!=r.sha256)throw new Exception("更新包校验失败。");Directory.CreateDirectory(stage);
   // The high 16 bits of ExternalAttributes carry a Unix mode, and a type of 0xA000 marks a
   // symbolic link.
   using(var z=ZipFile.OpenRead(package)){var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var e in z.Entries){if(!seen.Add(e.FullName)||((e.ExternalAttributes>>16)&0xF000)==0xA000)throw new Exception("更新包包含重复路径或符号链接。");if(e.FullName!="update-manifest.json"&&!r.files.Any(f=>f.path==e.FullName))throw new Exception("更新包有额外文件。");}
    // Because every entry is unique and either the manifest or a listed path, a count of files
    // plus one means each listed file is present.
    if(z.Entries.Count!=r.files.Length+1||z.GetEntry("update-manifest.json")==null)throw new Exception("更新包文件数量错误。");
    // Bytes are counted while copying, so output that inflates past the declared size stops the
    // extraction. The written file is then re-hashed.
    foreach(var f in r.files){var e=z.GetEntry(f.path);if(e==null||e.Length!=f.size)throw new Exception("文件长度错误："+f.path);var dest=Path.Combine(stage,f.path);using(var input=e.Open())using(var output=File.Create(dest)){var buf=new byte[65536];long total=0;int n;while((n=input.Read(buf,0,buf.Length))>0){total+=n;if(total>f.size)throw new Exception("解压内容超出限制。");output.Write(buf,0,n);}}if(Hash(dest)!=f.sha256)throw new Exception("文件哈希错误："+f.path);}}
  }
  /// <summary>
  /// A path is added to replaced before its swap, so a failed Replace or Move is still undone.
  /// Rollback runs newest first, restoring backups of files that existed and deleting files that
  /// were new. The timestamp and GUID keep each backup folder distinct.
  /// </summary>
  public static string ReplaceFiles(string home,string stage,UpdateRelease r){var backup=Path.Combine(home,"_updates","backup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(backup);var replaced=new List<string>();var existed=new HashSet<string>();try{foreach(var f in r.files){var dest=Path.Combine(home,f.path);if(File.Exists(dest)){if((File.GetAttributes(dest)&FileAttributes.ReparsePoint)!=0)throw new Exception("目标文件不能是链接。");File.Copy(dest,Path.Combine(backup,f.path));existed.Add(f.path);}var next=Path.Combine(home,f.path+".update-new");if(File.Exists(next))File.Delete(next);File.Copy(Path.Combine(stage,f.path),next);replaced.Add(f.path);if(File.Exists(dest))File.Replace(next,dest,null);else File.Move(next,dest);}}catch{foreach(var p in replaced.AsEnumerable().Reverse()){var dest=Path.Combine(home,p);if(existed.Contains(p))File.Copy(Path.Combine(backup,p),dest,true);else if(File.Exists(dest))File.Delete(dest);}throw;}return backup;}
  /// <summary>
  /// Returns 0 on success and 1 on failure. Either way, the result text goes to update-result.txt
  /// beside the plan.
  /// </summary>
  public static int Apply(string planPath){var resultPath=Path.Combine(Path.GetDirectoryName(planPath),"update-result.txt");try{var plan=Json().Deserialize<UpdatePlan>(File.ReadAllText(planPath));var home=Path.GetFullPath(plan.Home);if(!Directory.Exists(home)||(File.GetAttributes(home)&FileAttributes.ReparsePoint)!=0)throw new Exception("安装目录无效。");
    // Settings come from the install folder rather than from the plan.
    var settings=Json().Deserialize<UpdateSettings>(File.ReadAllText(Path.Combine(home,"update-settings.json")));var release=Verify(File.ReadAllText(plan.Envelope),settings);if(release.build<=Build)throw new Exception("拒绝降级或重复更新。");
    var stage=Path.Combine(Path.GetDirectoryName(planPath),"apply");Extract(plan.Package,release,stage);
    // GetProcessById throws ArgumentException when the process has already exited, which counts as
    // ready. A tool still running after 60 seconds cancels the update before any file is replaced.
    // Under Mono a wait on a process that is not this one's child returns at once, so the manager's exit is polled for first.
    for(var end=DateTime.UtcNow.AddSeconds(60);DateTime.UtcNow<end&&Process.GetProcesses().Any(x=>x.Id==plan.Pid);)System.Threading.Thread.Sleep(200);
    try{using(var p=Process.GetProcessById(plan.Pid)){if(!p.WaitForExit(60000))throw new Exception("管理器未退出，更新已取消。");}}catch(ArgumentException){}
    // The install-side record also stores the backup folder's path.
    var backup=ReplaceFiles(home,stage,release);File.WriteAllText(resultPath,"更新成功："+release.version);File.WriteAllText(Path.Combine(home,"_updates","last-result.txt"),"更新成功："+release.version+"\r\n备份："+backup);
    Process.Start(new ProcessStartInfo(Path.Combine(home,"PalworldHost.exe")){WorkingDirectory=home,UseShellExecute=true});return 0;
   }catch(Exception ex){File.WriteAllText(resultPath,ex.ToString());MessageBox.Show("更新未完成，原文件已尽可能恢复。\n"+ex.Message+"\n日志："+resultPath,"软件更新");return 1;}}
 }
}
