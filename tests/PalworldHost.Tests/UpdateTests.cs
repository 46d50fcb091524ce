/*
 * Tests the self-update path end to end. Envelope builds a release package and a signed manifest,
 * and NewExe compiles a small program that only records that it started. The updater runs as its
 * own process with --apply-update and a plan file naming home, package, envelope and a process id
 * to wait for. A manifest signed with the wrong key must leave the exe alone and exit 1. A valid
 * one must replace the exe, keep the old one under _updates and start the new build. The settings
 * test checks that only an HTTPS address with a long enough public key is saved.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

namespace PalworldHost.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// A release the way an update site publishes one: a package holding the new exe and its
        /// manifest, and a manifest signed with the site's private key.
        /// </summary>
        public static string Envelope(RSACryptoServiceProvider key, string newExe, string package, string url, int build = 121)
        {
            // The package is made only when absent, so a later call with the same path reuses it
            // unchanged.
            if (!File.Exists(package)) using (var z = ZipFile.Open(package, ZipArchiveMode.Create)) { z.CreateEntryFromFile(newExe, "PalworldHost.exe"); z.CreateEntry("update-manifest.json"); }
            // Hash and size are recorded for the package and for the exe inside it; version is
            // "1.2." + build, so the default build 121 gives 1.2.121.
            var release = new UpdateRelease { schema = 1, build = build, app_id = "palworld-host", version = "1.2." + build, channel = "stable", notes = "测试版本", download_url = url,
                sha256 = UpdateProtocol.Hash(package), size = new FileInfo(package).Length, files = new[] { new UpdateFile { path = "PalworldHost.exe", sha256 = UpdateProtocol.Hash(newExe), size = new FileInfo(newExe).Length } } };
            var payload = Encoding.UTF8.GetBytes(UpdateProtocol.Json().Serialize(release));
            // The signature covers the exact UTF-8 payload bytes, which are sent in base64 beside
            // it.
            return UpdateProtocol.Json().Serialize(new UpdateEnvelope { algorithm = "RSA-SHA256", payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, "SHA256")) });
        }
        /// <summary>A tiny program standing for the new build: it only notes that it was started.</summary>
        public static string NewExe(string dir)
        {
            var exe = Path.Combine(dir, "new.exe");
            // The program writes started.txt into its working directory when run.
            var r = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class P { static void Main() { System.IO.File.WriteAllText(\"started.txt\", \"new build\"); } }");
            Assert.False(r.Errors.HasErrors);
            return exe;
        }
        /// <summary>Clicks OK on the updater's failure box, as a user does, so its exit code can be read.</summary>
        static void CloseFailureBox() { Process.Start("xdotool", "search --sync --name ^OK$ mousemove --window %1 10 10 click 1").WaitForExit(30000); }

        [Fact] // J4
        public void ApplyUpdateReplacesTheExeWithBackupOnlyForAValidSignature()
        {
            // key signs the real release; other signs a forged one under the same layout.
            using (var key = new RSACryptoServiceProvider(2048)) using (var other = new RSACryptoServiceProvider(2048))
            {
                var home = Ui.Temp(); var work = Ui.Temp(); var exe = Path.Combine(home, "PalworldHost.exe");
                File.WriteAllText(exe, "old build");
                // home trusts only the public part of key.
                File.WriteAllText(Path.Combine(home, "update-settings.json"), UpdateProtocol.Json().Serialize(new UpdateSettings { Url = "https://localhost", PublicKey = key.ToXmlString(false) }));
                var package = Path.Combine(work, "package.zip"); var envelope = Path.Combine(work, "manifest.json"); var plan = Path.Combine(work, "plan.json");
                var forged = Envelope(other, NewExe(work), package, "https://localhost/package.zip");
                File.WriteAllText(plan, UpdateProtocol.Json().Serialize(new UpdatePlan { Home = home, Package = package, Envelope = envelope, Pid = 0 }));

                File.WriteAllText(envelope, forged);
                // The updater runs on a task so CloseFailureBox can click OK while Ui.Exe waits
                // for its exit code.
                var bad = System.Threading.Tasks.Task.Run(() => Ui.Exe(work, "--apply-update \"" + plan + "\"")); CloseFailureBox();
                Assert.Equal(1, bad.Result);
                Assert.Equal("old build", File.ReadAllText(exe));
                // update-result.txt is written in the working folder and names the signature
                // failure.
                Assert.Contains("更新签名无效", File.ReadAllText(Path.Combine(work, "update-result.txt")));

                // new.exe and package.zip already exist from the forged run, so this envelope
                // reuses both but signs with the trusted key.
                File.WriteAllText(envelope, Envelope(key, Path.Combine(work, "new.exe"), package, "https://localhost/package.zip"));
                var manager = Process.Start("sleep", "3"); // the manager, still closing when its updater starts
                // The plan now names the sleeping process, so the updater waits for it to exit
                // before touching the exe.
                File.WriteAllText(plan, UpdateProtocol.Json().Serialize(new UpdatePlan { Home = home, Package = package, Envelope = envelope, Pid = manager.Id }));
                Assert.Equal(0, Ui.Exe(work, "--apply-update \"" + plan + "\""));
                Assert.True(manager.HasExited);
                Assert.Equal(File.ReadAllBytes(Path.Combine(work, "new.exe")), File.ReadAllBytes(exe));
                // Exactly one PalworldHost.exe sits under _updates, and it holds the old build.
                Assert.Equal("old build", File.ReadAllText(Directory.GetFiles(Path.Combine(home, "_updates"), "PalworldHost.exe", SearchOption.AllDirectories).Single()));
                Assert.Equal("更新成功：1.2.121", File.ReadAllText(Path.Combine(work, "update-result.txt")));
                // The new build is started in home, where it writes started.txt.
                Ui.Pump(() => File.Exists(Path.Combine(home, "started.txt")), 20);
            }
        }

        [Fact] // J27
        public void UpdateSettingsNeedHttpsAndALongPublicKey()
        {
            Ui.Run(() => { using (var app = new App()) using (var key = new RSACryptoServiceProvider(2048)) using (var weak = new RSACryptoServiceProvider(1024)) {
                var url = app.F<TextBox>("updateUrl"); var pub = app.F<TextBox>("updateKey"); var file = Path.Combine(app.Home, "update-settings.json");
                // The three saves each fail and leave one message, in order: a plain http address,
                // a 1024-bit key, then a private key.
                url.Text = "http://localhost"; app.Click("保存接入设置");
                url.Text = "https://localhost/"; pub.Text = weak.ToXmlString(false); app.Click("保存接入设置");
                pub.Text = key.ToXmlString(true); app.Click("保存接入设置");
                Assert.Equal(new[] { "更新网站必须使用 HTTPS 地址。", "公钥长度不足。", "请填写公钥，不要填写私钥。" }, app.Messages);
                // After the refused saves, no settings file exists.
                Assert.False(File.Exists(file));
                pub.Text = key.ToXmlString(false); app.Click("保存接入设置");
                var saved = UpdateProtocol.Json().Deserialize<UpdateSettings>(File.ReadAllText(file));
                // The trailing slash of the address is dropped on save.
                Assert.Equal("https://localhost", saved.Url); Assert.Equal(key.ToXmlString(false), saved.PublicKey);
            } });
        }
    }
}
