/*
 * Runs maintenance actions for a Palworld server host: graceful stop through the REST API,
 * enabling that API behind an inbound firewall block, installing the VC++ runtime after a
 * signature check, zipping the Pal\Saved folder, and periodic signed update checks. The
 * auto-update path shares the busy, checkingUpdate, dirty and rawDirty flags with the rest of the
 * form, so user actions and background installs don't overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace PalworldHost {
  public partial class MainForm:Form {
    /// <summary>
    /// Process handles from Servers are disposed right away because only their count matters. After
    /// save and a shutdown with a 5-second wait, it polls once a second for up to 60 seconds and
    /// throws rather than killing the process.
    /// </summary>
    async Task Stop() {
      var p=Servers(); if(p.Count==0){Log("服务端当前未运行。");return;}
      foreach(var pr in p)pr.Dispose();
      await Api("save","{}");
      await Api("shutdown",@"{""waittime"":5,""message"":""Server shutting down safely in 5 seconds.""}");
      Log("停服请求已接受，正在等待进程退出……");
      for(int i=0;i<60;i++){await Task.Delay(1000);var live=Servers();bool exited=live.Count==0;foreach(var pr in live)pr.Dispose();if(exited){Log("服务端已退出。");return;}}
      throw new Exception("服务端尚未退出，未强制结束。请检查日志后再试。");
    }
    async Task AuthorizeManagement() {
      RequireStopped(); if(rawDirty) throw new Exception("请先应用配置原文中的修改。"); Collect();
      // The port defaults to 8212 when the key is absent and must fall within 1–65535.
      int rest=0; if(!int.TryParse(ini.Get("RESTAPIPort","8212"),out rest) || rest<1 || rest>65535) throw new Exception("RESTAPIPort 必须是有效端口。");
      // The inbound block on the REST port is added before the API is switched on in the config.
      await Firewall(true,rest);
      // An empty displayed password is replaced by a random 32-hex-digit GUID, quoted for the ini.
      if(string.IsNullOrEmpty(Ini.Display(ini.Get("AdminPassword","")))) ini.Set("AdminPassword",Ini.Quote(Guid.NewGuid().ToString("N")));
      ini.Set("RESTAPIEnabled","True"); ini.Set("RESTAPIPort",rest.ToString()); FillGrid(null); Save();
      Log("安全关服配置已保存。入站管理端口已阻止；启动服务端后生效。");
    }
    async Task Firewall(bool block,int rest) {
      // Blocking targets the REST TCP port; allowing targets the game UDP port from the numeric
      // control.
      var port=block?rest:(int)this.port.Value;
      var name=(block?"PalworldHost REST BLOCK TCP ":"PalworldHost GAME UDP ")+port;
      string args="advfirewall firewall add rule name="+Q(name)+" dir=in action="+(block?"block":"allow")+" protocol="+(block?"TCP":"UDP")+" localport="+port+" profile=any";
      int code=await Run(Path.Combine(Environment.SystemDirectory,"netsh.exe"),args,home,true);
      if(code!=0)throw new Exception("防火墙规则添加失败："+code);Log(block?"已添加 REST 管理端口入站阻止规则。":"已放行 Windows 游戏 UDP 端口。云安全组与路由器仍需单独设置。");
    }
    async Task InstallRuntime() {
      tabs.SelectedIndex=5;
      var cache=Path.Combine(home,"RuntimeCache");Directory.CreateDirectory(cache);
      var installer=Path.Combine(cache,"vc_redist.x64.exe");
      Log("正在下载微软官方 VC++ x64 运行库……");await Download("https://aka.ms/vs/17/release/vc_redist.x64.exe",installer);
      // Single quotes are doubled to keep the path a PowerShell literal; the script exits 0 only
      // for a valid Authenticode signature whose subject names Microsoft Corporation.
      string probe="$s=Get-AuthenticodeSignature -LiteralPath '"+installer.Replace("'","''")+"'; if($s.Status -eq 'Valid' -and $s.SignerCertificate.Subject -match 'O=Microsoft Corporation'){exit 0}else{exit 1}";
      // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode.
      int sig=await Run(Path.Combine(Environment.SystemDirectory,@"WindowsPowerShell\v1.0\powershell.exe"),"-NoProfile -NonInteractive -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(probe)),cache,false);
      if(sig!=0)throw new Exception("微软数字签名校验未通过，未执行安装包。");
      int code=await Run(installer,"/install /passive /norestart",cache,true);
      // 3010 (reboot required) and 1638 (another version already installed) are standard MSI
      // outcomes treated as success.
      if(code!=0 && code!=3010 && code!=1638)throw new Exception("运行库安装失败，退出码："+code);
      Log(code==3010?"运行库已安装，系统提示需要重启。":"运行库安装完成或已存在同版本/更高版本。");
    }
    async Task Backup() {
      RequireStopped();var saved=Path.Combine(opt.Root,@"Pal\Saved");
      if(!Directory.Exists(saved))throw new Exception("尚未生成 Pal\\Saved，无需备份。");
      // The trailing backslash stops a sibling such as Pal\SavedX from matching, while Pal\Saved\B
      // does match and is rejected.
      if(Path.GetFullPath(Backups).StartsWith(Path.GetFullPath(saved).TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))throw new Exception("请将工具移出 Pal\\Saved，避免递归备份。");
      Directory.CreateDirectory(Backups);var zip=Path.Combine(Backups,"Palworld_"+Stamp()+".zip");var temp=zip+".partial";await Task.Run(()=>{
        // Entry names are paths relative to Saved with forward slashes, so Saved\a\b.sav becomes
        // Pal/Saved/a/b.sav.
        NoLinks(saved);using(var z=ZipFile.Open(temp,ZipArchiveMode.Create)){foreach(var file in Directory.GetFiles(saved,"*",SearchOption.AllDirectories))z.CreateEntryFromFile(file,"Pal/Saved/"+file.Substring(saved.Length+1).Replace('\\','/'),CompressionLevel.Optimal);if(File.Exists(ToolFile))z.CreateEntryFromFile(ToolFile,"tool-settings.json");}
        // The archive is written under a .partial name and only renamed once complete.
        File.Move(temp,zip);
      });Log("完整备份已完成："+zip);
    }
    System.Windows.Forms.Timer timer;
    /// <summary>
    /// Keeps the timer for Auto to reset, then runs a check immediately.
    /// </summary>
    void OnUpdateTimer(System.Windows.Forms.Timer t){timer=t;Auto(t,EventArgs.Empty);}
    async void Auto(object s,EventArgs e) {
      // Every tick resets the interval to 6 hours (21,600,000 ms).
      timer.Interval=6*60*60*1000;
      if(busy || checkingUpdate || !updateCfg.AutoCheck || string.IsNullOrWhiteSpace(updateCfg.PublicKey))return;checkingUpdate=true;
      try{
        await CheckUpdate(true);
        // Installs only when no edits are unsaved, with actions and tabs disabled until it
        // finishes.
        if(updateCfg.AutoInstall && availableUpdate!=null && !busy && !dirty && !rawDirty){busy=true;BeginTransfer();actions.Enabled=false;tabs.Enabled=false;try{await InstallUpdate(true);}finally{EndTransfer();busy=false;actions.Enabled=true;tabs.Enabled=true;}}
      }catch(Exception ex){Log("自动更新："+ex.Message);}finally{checkingUpdate=false;}
    }
    async Task CheckUpdate(bool background) {
      if(!background)SaveUpdateSettings();
      if(string.IsNullOrWhiteSpace(updateCfg.PublicKey))throw new Exception("请先配置网站签名公钥。");
      var profile=updateCfg;
      UpdateProtocol.Site(profile.Url,false);
      var temp=Path.Combine(home,"_updates");Directory.CreateDirectory(temp);
      var file=Path.Combine(temp,"check-"+Guid.NewGuid().ToString("N")+".json");
      try{
        // Background checks cannot be cancelled; the response is capped at 2 MiB.
        await Transfer.Download(profile.Url+"/api.php?app="+UpdateProtocol.AppId+"&channel="+Uri.EscapeDataString(profile.Channel),file,Log,background?System.Threading.CancellationToken.None:Token,60,5,2*1024*1024,true);
        var info=new FileInfo(file);if(info.Length>2*1024*1024)throw new Exception("更新接口返回内容过大。");
        var text=File.ReadAllText(file);var r=UpdateProtocol.Verify(text,profile);
        // Results are published only if updateCfg was not replaced during the await.
        if(object.ReferenceEquals(profile,updateCfg)){
          availableUpdate=r.build>UpdateProtocol.Build?r:null;availableEnvelope=text;
          updateInfo.Text=availableUpdate==null?"当前已是最新版本。":"发现版本 "+r.version+"（构建 "+r.build+"）\r\n"+r.notes;Log(updateInfo.Text);
        }
      }finally{if(File.Exists(file))File.Delete(file);}
    }
  }
}
