/*
 * Installs a checked software update. It downloads and verifies the package into a fresh temp
 * folder, writes a plan file, then relaunches a copy of this executable as the updater before
 * closing the form. Both automatic and manual calls need the server stopped and no unsaved
 * configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PalworldHost {
    public partial class MainForm : Form {
        async Task InstallUpdate(bool automatic) {
            // Automatic runs do nothing when no update is known, while manual runs report it.
            if(availableUpdate==null){ if(automatic) return; throw new Exception("请先检查更新，确认有新版本。"); }
            RequireStopped();
            if(dirty || rawDirty) throw new Exception("请先保存配置修改，再安装软件更新。");
            if(!automatic && MessageBox.Show("将下载更新并重启管理器。服务器必须保持关闭，是否继续？",Text,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
            var r=availableUpdate;var envelope=availableEnvelope;
            string dir=Path.Combine(Path.GetTempPath(),"RENNOVO-update-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);string package=Path.Combine(dir,"package.zip");
            await Transfer.Download(r.download_url,package,Log,Token,900,5,r.size,true);
            // The size and hash are checked before the archive is opened. Extract then allows only
            // the listed files, each with its own length and hash, into a scratch folder.
            await Task.Run(()=>UpdateProtocol.Extract(package,r,Path.Combine(dir,"verified")));
            // The server is checked again because it could have been started while the download
            // and extraction ran.
            Token.ThrowIfCancellationRequested();RequireStopped();
            string envelopePath=Path.Combine(dir,"manifest.json");File.WriteAllText(envelopePath,envelope);
            string plan=Path.Combine(dir,"plan.json");File.WriteAllText(plan,UpdateProtocol.Json().Serialize(new UpdatePlan{Home=home,Package=package,Envelope=envelopePath,Pid=Process.GetCurrentProcess().Id}));
            string updater=Path.Combine(dir,"PalworldUpdate.exe");File.Copy(Application.ExecutablePath,updater);
            string config=Application.ExecutablePath+".config";if(File.Exists(config))File.Copy(config,updater+".config");
            // Close is posted with BeginInvoke so it runs after this handler returns, with
            // updateExit already set.
            var start=new ProcessStartInfo(updater,"--apply-update \""+plan+"\"");start.WorkingDirectory=dir;start.UseShellExecute=false;Process.Start(start);updateExit=true;BeginInvoke(new Action(Close));
        }
    }
}
