/*
 * Chooses one run mode from the arguments: apply an update, a mod self-test, a general self-test,
 * or the main window. Test failures are written to a file beside the program with exit code 1; the
 * window opens only while this directory's mutex is free.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PalworldHost {
    static class Program {
        [STAThread]static void Main(string[] args){
            // Waiting on SteamCMD holds pool threads while its output is read; under Mono the pool
            // grows too slowly for the once-a-second cancel and timeout check, so a few are kept ready.
            ThreadPool.SetMinThreads(Math.Max(8,Environment.ProcessorCount),Math.Max(8,Environment.ProcessorCount));
            // Requires exactly two arguments with the flag first; other shapes fall through to the
            // later checks.
            if(args.Length==2 && args[0]=="--apply-update"){Environment.ExitCode=UpdateProtocol.Apply(args[1]);return;}
            Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            // The old failure file is deleted first, so its presence afterwards means this run
            // failed.
            if(args.Contains("--mod-test")){try{string failureFile=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"模组自测失败.txt");if(File.Exists(failureFile))File.Delete(failureFile);Task.Run(()=>ModTests.Run(AppDomain.CurrentDomain.BaseDirectory,args.Contains("--live"))).GetAwaiter().GetResult();}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"模组自测失败.txt"),e.ToString());Environment.ExitCode=1;}return;}
            if(args.Contains("--self-test")){try{SelfTest.Run();}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"自测失败.txt"),e.ToString());Environment.ExitCode=1;}return;}
            try{
            // The name hashes the base directory, so copies in different directories can run
            // together while a second start in the same one is refused.
            using(var once=new Mutex(false,"Local\\PalworldHost_"+BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory))).Replace("-","")))
            {if(!once.WaitOne(0)){MessageBox.Show("此目录的开服工具已经运行。");return;}
            try{Application.Run(new MainForm(null));}finally{once.ReleaseMutex();}}
            }catch(Exception ex){MessageBox.Show(ex.ToString(),"帕鲁开服工具启动失败");}
        }
    }
}
