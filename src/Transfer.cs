/*
 * Runs network downloads and SteamCMD processes with bounded retries, size caps, time limits and
 * clean shutdown. Retry repeats an attempt with growing pauses and stops at once on cancellation
 * or PermanentFailure. Download streams each attempt into its own temporary part file and renames
 * it into place only after the length checks pass. Steam starts SteamCMD, either visible or with
 * captured output, polls it each second for cancellation, total time and silence, and turns
 * login-denial text or a failing exit code into exceptions that Retry can act on.
 */
using System;
using System.IO; using System.Net; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Diagnostics;

namespace PalworldHost
{
    public static class Transfer
    {
        /// <summary>
        /// A max of zero or less returns at once without calling action.
        /// </summary>
        public static async Task Retry(string title, Func<int, Task> action, Action<string> log, CancellationToken token, int max = 3, int delaySeconds = 5)
        {
            for (int i = 1; i <= max; i++) { token.ThrowIfCancellationRequested(); log(title + "：第 " + i + "/" + max + " 次尝试");
                // Success returns at once, so no pause follows the last good attempt.
                try { await action(i); return; }
                catch (OperationCanceledException) { throw; } catch (PermanentFailure) { throw; }
                catch (Exception ex) { if (i == max) throw new Exception(title + "连续 " + max + " 次未完成：" + ex.Message, ex); int sec = delaySeconds * i; log(title + "失败：" + ex.Message + "；" + sec + " 秒后自动重试。"); }
                // The pause grows with the attempt number: with delaySeconds 5 it is 5 s after the
                // first failure and 10 s after the second. Cancelling the token during the pause
                // ends the wait with an exception.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds * i), token); } }
        public static async Task Download(string url,string file,Action<string> log,CancellationToken token,double timeoutSeconds=900,int retryDelay=5,long maxBytes=long.MaxValue,bool noRedirect=false)
        { await Retry("下载 "+Path.GetFileName(file),async n =>
        { ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; Directory.CreateDirectory(Path.GetDirectoryName(file)); string part=file+"."+Guid.NewGuid().ToString("N")+".part"; HttpWebRequest req=(HttpWebRequest)WebRequest.Create(url); req.UserAgent="PalworldHost/1.2"; req.AllowAutoRedirect=!noRedirect; req.Timeout=30000; req.ReadWriteTimeout=60000; using(CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(token))
            { cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds)); using(cts.Token.Register(req.Abort))
            {
                try{ WebResponse resp=await req.GetResponseAsync();
                    // CreateNew with a GUID-named part file keeps attempts from sharing a file.
                    // The stream is closed before the rename below.
                    using(resp) using(Stream src=resp.GetResponseStream()) using(FileStream dst=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true))
                    { if(resp.ContentLength>maxBytes) throw new PermanentFailure("下载文件超过允许大小。"); HttpWebResponse redirect=resp as HttpWebResponse; if(redirect!=null&&redirect.StatusCode>=HttpStatusCode.Ambiguous) throw new PermanentFailure("更新下载不允许重定向，请检查网站地址。");
                        // lastPercent starts at -10, so the first chunk is always logged. Example:
                        // 81,920 of 1,000,000 bytes logs 8%, and the next log comes at 18% or
                        // more.
                        long read=0; int lastPercent=-10; byte[]buf=new byte[81920]; int count; while((count=await src.ReadAsync(buf,0,buf.Length,cts.Token))>0) { read+=count; if(read>maxBytes) throw new PermanentFailure("下载文件超过允许大小。"); await dst.WriteAsync(buf,0,count,cts.Token); if(resp.ContentLength>0) { int percent=(int)(read*100/resp.ContentLength); if(percent>=lastPercent+10){ lastPercent=percent; log("下载进度 "+percent+"%"); } } }
                        // This IOException is not permanent, so Retry makes another attempt.
                        if(read==0 || (resp.ContentLength>=0&&read!=resp.ContentLength)) throw new IOException("下载内容不完整。");
                    }
                    if(File.Exists(file)) File.Replace(part,file,null); else File.Move(part,file);
                }
                catch(Exception ex)
                { if(token.IsCancellationRequested) throw new OperationCanceledException(token); if(cts.IsCancellationRequested) throw new TimeoutException("下载超过 "+timeoutSeconds+" 秒。"); WebException wex=ex as WebException; HttpWebResponse hr=wex==null?null:wex.Response as HttpWebResponse; if(hr!=null){ int code=(int)hr.StatusCode; hr.Dispose(); if(code>=400&&code<500&&code!=(int)HttpStatusCode.RequestTimeout&&code!=429) throw new PermanentFailure("下载地址返回 HTTP "+code+"，请检查地址或权限。"); }
                    throw;
                }
                finally{ if(File.Exists(part)) File.Delete(part); }
                } } },log,token,3,retryDelay); }
        public static async Task<string> Steam(string exe,string args,string cwd,bool interactive,Action<string> log,CancellationToken token,double maxMinutes=120,double idleMinutes=8)
        { ProcessStartInfo psi=new ProcessStartInfo(exe,args); psi.WorkingDirectory=cwd; psi.UseShellExecute=interactive; psi.CreateNoWindow=!interactive; if(interactive) psi.WindowStyle=ProcessWindowStyle.Normal; else { psi.RedirectStandardOutput=true; psi.RedirectStandardError=true; }
            StringBuilder output=new StringBuilder(); object gate=new object(); DateTime last=DateTime.UtcNow;
            // The buffer drops its oldest 100,000 characters once it passes 500,000. The returned
            // text and the denial check below therefore see only recent output.
            DataReceivedEventHandler h=delegate(object s,DataReceivedEventArgs e){ if(e.Data==null)return; lock(gate){ last=DateTime.UtcNow; if(output.Length>500000) output.Remove(0,100000); output.AppendLine(e.Data);} log(e.Data);};
            using(Process p=new Process()) { p.StartInfo=psi; if(!interactive){p.OutputDataReceived+=h;p.ErrorDataReceived+=h;} p.Start(); if(!interactive){p.BeginOutputReadLine();p.BeginErrorReadLine();}
                // WaitForExit blocks, so it runs on the thread pool while this loop polls once a
                // second.
                Task exitTask=Task.Run(delegate(){p.WaitForExit();}); DateTime start=DateTime.UtcNow; bool canceled=false,timedOut=false; DateTime lastOutput;
                while(!exitTask.IsCompleted)
                { await Task.WhenAny(exitTask,Task.Delay(1000)); lock(gate){lastOutput=last;} canceled=token.IsCancellationRequested; timedOut=(DateTime.UtcNow-start).TotalMinutes>=maxMinutes||(!interactive&&(DateTime.UtcNow-lastOutput).TotalMinutes>=idleMinutes);
                    if(canceled||timedOut)
                        { if(!p.HasExited)
                            { try{ using(Process killer=Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"taskkill.exe"),"/PID "+p.Id+" /T /F"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true})) { if(!killer.WaitForExit(5000)) killer.Kill(); } }catch{}
                                if(!p.HasExited) p.Kill(); }
                            Task confirmed=await Task.WhenAny(exitTask,Task.Delay(10000));
                            // An exit that cannot be confirmed within 10 seconds becomes
                            // permanent, so Retry never starts a second SteamCMD beside a live
                            // one.
                            if(confirmed!=exitTask) throw new PermanentFailure("无法确认本次 SteamCMD 已退出，已停止自动重试以避免同时写入。请关闭该 SteamCMD 后重试。");
                            await exitTask; break; } }
                // Cancellation is reported ahead of a timeout.
                await exitTask; if(canceled) throw new OperationCanceledException(token); if(timedOut) throw new TimeoutException("SteamCMD 超时（总时限 "+maxMinutes+" 分钟；后台无输出时限 "+idleMinutes+" 分钟），已结束本次任务。");
                // Interactive runs capture no text, so this check can only match output from
                // captured runs.
                string text; lock(gate)text=output.ToString(); if(Regex.IsMatch(text,@"Invalid Password|Invalid Login|Account Logon Denied|Invalid Steam Guard|No subscription|Access Denied|Insufficient privilege",RegexOptions.IgnoreCase)) throw new PermanentFailure("Steam 拒绝访问或账号验证未通过。请填写有权限的账号登录，或在 Steam 订阅后导入；不会自动重试账号错误。");
                // A failed interactive run is permanent, so the account login is not submitted a
                // second time.
                if(interactive && p.ExitCode!=0) throw new PermanentFailure("交互式 SteamCMD 未完成，退出码 "+p.ExitCode+"。请核对登录窗口中的错误后重试，工具不会重复提交账号登录。");
                if(p.ExitCode!=0) throw new IOException("SteamCMD 退出码 "+p.ExitCode+"；请查看运行日志。"); return text; } }
    }
}
