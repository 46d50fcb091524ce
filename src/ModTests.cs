/*
 * Runs an end-to-end self-test of mod package handling, the mod settings file, retrying transfers,
 * ZIP extraction and workshop parsing, with every fixture built in a fresh folder under baseDir.
 * Later steps reuse the state left by earlier ones: the imported workshop folder, the settings
 * file and the Feature fixture, which is rewritten as version 2 partway through. The first failed
 * check throws and ends the run, so the PASS lines are written to a UTF-8 report only when every
 * check passes. The mock Steam checks and the HTML fixture check run only when their files exist,
 * and the network checks run only when live is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PalworldHost
{
    public static class ModTests
    {
        /// <summary>
        /// Builds a package folder holding Scripts/main.lua and an Info.json with one Lua install
        /// rule that targets ./Scripts. The server flag sets IsServer on that rule, deps defaults
        /// to an empty array, and ModName gets a non-ASCII prefix to exercise Unicode text. Calling
        /// it again with the same name overwrites the same folder.
        /// </summary>
        private static string Make(string root, string name, bool server, string[] deps = null, string version = "1")
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(path, "Scripts"));
            File.WriteAllText(Path.Combine(path, "Scripts", "main.lua"), "-- test fixture only");
            ModInfo info = new ModInfo { ModName = "测试 " + name, PackageName = name, Version = version, Dependencies = deps ?? new string[0],
                InstallRule = new InstallRule[] { new InstallRule { Type = "Lua", IsServer = server, Targets = new string[] { "./Scripts" } } } };
            File.WriteAllText(Path.Combine(path, "Info.json"), ModFiles.Json().Serialize(info));
            return path;
        }

        public static async Task Run(string baseDir, bool live)
        {
            List<string> output = new List<string>();
            // A failure throws instead of recording, so the run stops at the first failed check
            // and no later checks run.
            Action<bool, string> check = (ok, msg) => { if (!ok) throw new Exception("FAIL " + msg); output.Add("PASS " + msg); };
            // Any exception counts as a pass, whatever its type or cause.
            Action<Action, string> expectThrow = (act, msg) =>
            {
                bool threw = false;
                try { act(); } catch { threw = true; }
                check(threw, msg);
            };
            // The "N" GUID format gives 32 hex digits with no hyphens, so each run gets its own
            // root folder.
            string root = Path.Combine(baseDir, "ModTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // These folder names contain spaces, an ampersand and non-ASCII characters to stress
            // path handling.
            string source = Path.Combine(root, "源文件 空格 & 中文"); string server = Path.Combine(root, "服务器"); string backup = Path.Combine(root, "备份");
            string workshop = Path.Combine(server, "Mods", "Workshop");
            string baseMod = Make(source, "BaseMod", true);
            string feature = Make(source, "Feature", true, new string[] { "BaseMod" });
            LocalMod f = ModFiles.Read(feature);
            check(f.Error == null && f.Server && f.Info.Dependencies[0] == "BaseMod", "official Info.json / server rules / dependency schema");
            string imported = ModFiles.Import(feature, workshop, backup, "123456");
            check(ModFiles.Read(imported).WorkshopId == "123456", "import source ID and Chinese paths");
            List<LocalMod> all = ModFiles.Scan(workshop);
            // Only Feature has been imported so far, so the scan holds that one package and its
            // only unmet dependency is BaseMod.
            check(ModFiles.Missing(all[0], all).SequenceEqual(new string[] { "BaseMod" }), "missing dependency detection");
            expectThrow(() => ModFiles.EnableOrder(new string[] { "Feature" }, all), "missing dependency prevents activation");
            ModFiles.Import(baseMod, workshop, backup, null);
            all = ModFiles.Scan(workshop);
            // The expected order puts a dependency before the package that needs it, even though
            // only Feature was requested.
            check(ModFiles.EnableOrder(new string[] { "Feature" }, all).SequenceEqual(new string[] { "BaseMod", "Feature" }), "automatic dependency activation and topological order");
            string client = Make(source, "ClientOnly", false);
            expectThrow(() => ModFiles.Import(client, workshop, backup, null), "client-only package cannot install on server");
            string a = Make(source, "CycleA", true, new string[] { "CycleB" });
            string b = Make(source, "CycleB", true, new string[] { "CycleA" });
            // The cycle fixtures are read straight from source and never imported, so the workshop
            // folder is unaffected.
            expectThrow(() => ModFiles.EnableOrder(new string[] { "CycleA" }, new List<LocalMod> { ModFiles.Read(a), ModFiles.Read(b) }), "cyclic dependencies rejected");
            // Passing the same LocalMod twice produces two entries with one package name.
            expectThrow(() => ModFiles.EnableOrder(new string[] { "Feature" }, new List<LocalMod> { f, f }), "duplicate package names rejected");

            ModSettings settings = ModSettings.Load(server);
            settings.Save(true, new string[] { "BaseMod", "Feature" }, backup);
            settings = ModSettings.Load(server);
            check(settings.Enabled && settings.Active.SequenceEqual(new string[] { "BaseMod", "Feature" }), "enable state written and reloaded");
            // Overwrites the settings file with comments, an unknown key and other sections around
            // the mod section, so the next save can be checked for leaving them intact.
            File.WriteAllText(settings.PathName, "; keep heading\r\n[Other]\r\nCustom=abc\r\n[PalModSettings]\r\nWorkshopRootDir=" + workshop + "\r\nUnknownFuture=keep\r\nbGlobalEnableMod=true\r\nActiveModList=BaseMod\r\nActiveModList=Feature\r\n; keep tail\r\n[Last]\r\nTest=1\r\n");
            settings = ModSettings.Load(server);
            // Cutting the active list down to BaseMod must drop the Feature line but keep
            // everything else.
            settings.Save(true, new string[] { "BaseMod" }, backup);
            string combined = File.ReadAllText(settings.PathName);
            check(combined.Contains("UnknownFuture=keep") && combined.Contains("[Other]\r\nCustom=abc") && combined.Contains("; keep tail") && combined.Contains("[Last]\r\nTest=1") && !combined.Contains("ActiveModList=Feature"), "disable preserves comments / custom keys / other sections");
            // Loads a snapshot, then edits the file behind its back; saving that stale snapshot is
            // expected to throw.
            ModSettings stale = ModSettings.Load(server);
            File.AppendAllText(stale.PathName, "; external edit");
            expectThrow(() => stale.Save(false, new string[0], backup), "concurrent settings change rejected");

            // Rewrites the source Feature folder in place as version 2, so the import below brings
            // in version 2 over the installed version 1.
            string replacement = Make(source, "Feature", true, new string[] { "BaseMod" }, "2");
            ModFiles.Import(feature, workshop, backup, "123456");
            // The old package is expected under a backup folder whose name starts with
            // replaced_Feature_ and still reads as version 1.
            check(ModFiles.Read(imported).Info.Version == "2" && Directory.GetDirectories(backup, "replaced_Feature_*").Any(d => ModFiles.Read(d).Info.Version == "1"), "update keeps old package backup");
            string bad = Make(source, "Bad", true);
            // A target containing ../ points outside the package, so Read is expected to report an
            // error instead of throwing.
            File.WriteAllText(Path.Combine(bad, "Info.json"), "{\"PackageName\":\"Bad\",\"InstallRule\":[{\"Type\":\"Lua\",\"IsServer\":true,\"Targets\":[\"../escape\"]}]}");
            check(ModFiles.Read(bad).Error != null, "unsafe install target rejected");

            string good = Path.Combine(root, "good.zip");
            // By this point the Feature folder holds version 2, so the extracted copy must report
            // version 2.
            ZipFile.CreateFromDirectory(feature, good);
            string extracted = Path.Combine(root, "extracted");
            ModFiles.Extract(good, extracted);
            check(ModFiles.Read(extracted).Info.Version == "2", "ZIP import content verified");
            // Each entry name is a different unsafe path shape. Each one gets its own archive and
            // a new destination, so a partial extraction cannot affect the next case.
            foreach (string entry in new[] { "../outside.txt", "C:/evil.txt", "file.txt:stream", "CON.txt", "dir/../escape", "trailing. /x" })
            {
                string zpath = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
                using (ZipArchive zip = ZipFile.Open(zpath, ZipArchiveMode.Create))
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write("bad");
                expectThrow(() => ModFiles.Extract(zpath, Path.Combine(root, Guid.NewGuid().ToString("N"))), "ZIP path guard " + entry);
            }
            string duplicate = Path.Combine(root, "duplicate.zip");
            // The two entries differ only in letter case and would clash on a case-insensitive
            // file system.
            using (ZipArchive zip = ZipFile.Open(duplicate, ZipArchiveMode.Create)) { zip.CreateEntry("A.txt"); zip.CreateEntry("a.txt"); }
            expectThrow(() => ModFiles.Extract(duplicate, Path.Combine(root, "dup")), "case-insensitive duplicate ZIP entries rejected");

            int attempts = 0;
            // The delegate succeeds only once i reaches 3, and the check expects success on the
            // third call with a limit of 3, so the test assumes the attempt index starts at 1.
            await Transfer.Retry("test", i => { attempts++; if (i < 3) throw new IOException("transient"); return Task.FromResult(0); }, s => { }, CancellationToken.None, 3, 0);
            check(attempts == 3, "automatic retries recover on third attempt");
            attempts = 0;
            bool exhausted = false;
            // Every attempt fails, so Retry must give up and rethrow after exactly three calls.
            try { await Transfer.Retry("test", i => { attempts++; throw new IOException("always fails"); }, s => { }, CancellationToken.None, 3, 0); } catch { exhausted = true; }
            check(exhausted && attempts == 3, "retry limit enforced");
            attempts = 0;
            // A PermanentFailure must escape after one call without being retried.
            try { await Transfer.Retry("test", i => { attempts++; throw new PermanentFailure("auth"); }, s => { }, CancellationToken.None, 3, 0); } catch (PermanentFailure) { }
            check(attempts == 1, "authentication / incompatibility errors do not loop");
            attempts = 0;
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                // The token is cancelled inside the first attempt, so Retry is expected to raise
                // OperationCanceledException instead of trying again.
                try { await Transfer.Retry("test", i => { attempts++; cancel.Cancel(); throw new IOException("retry canceled"); }, s => { }, cancel.Token, 3, 0); } catch (OperationCanceledException) { }
                check(attempts == 1, "cancellation prevents further retries");
            }

            string mock = Path.Combine(baseDir, "MockSteam.exe");
            if (File.Exists(mock))
            {
                string count = Path.Combine(root, "attempts.txt");
                // The outer Retry wraps single Steam runs of the mock in its retry mode. The mock
                // records its count in attempts.txt, which must read 3 afterwards.
                await Transfer.Retry("mock Steam", async i =>
                    await Transfer.Steam(mock, "retry \"" + count + "\"", root, false, s => { }, CancellationToken.None, 1, 1), s => { }, CancellationToken.None, 3, 0);
                check(File.ReadAllText(count) == "3", "actual child-process failure triggers automatic retries");
                bool timedOut = false;
                // A 0.01 timeout against the mock's hang mode must end in TimeoutException.
                try { await Transfer.Steam(mock, "hang", root, false, s => { }, CancellationToken.None, 0.01); }
                catch (TimeoutException) { timedOut = true; }
                check(timedOut, "hung Steam process times out and exits");
                bool auth = false;
                try { await Transfer.Steam(mock, "auth", root, false, s => { }, CancellationToken.None, 1, 1); } catch (PermanentFailure) { auth = true; }
                check(auth, "Steam authentication failure classified correctly");
            }

            // Port 0 makes the OS pick a free loopback port, which is read back from
            // LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            int httpAttempts = 0;
            // A minimal HTTP server that takes three connections, reads one buffer of each request
            // and ignores it, then answers 503 twice and 200 the third time. Because the body is
            // ASCII, its string length equals its byte count for Content-Length.
            Task serverTask = Task.Run(async () =>
            {
                for (int i = 0; i < 3; i++)
                using (TcpClient c = await listener.AcceptTcpClientAsync())
                using (NetworkStream stream = c.GetStream())
                {
                    byte[] ignored = new byte[8192]; await stream.ReadAsync(ignored, 0, ignored.Length);
                    httpAttempts++;
                    string body = i < 2 ? "temporary failure" : "complete-content";
                    byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 " + (i < 2 ? "503 Service Unavailable" : "200 OK") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    await stream.WriteAsync(response, 0, response.Length);
                }
            });
            string download = Path.Combine(root, "download.bin");
            // The existing file must be replaced only by a complete download.
            File.WriteAllText(download, "old-content");
            try
            {
                await Transfer.Download("http://127.0.0.1:" + port + "/file", download, s => { }, CancellationToken.None, 10, 0);
                await serverTask;
            }
            finally { listener.Stop(); }
            check(httpAttempts == 3 && File.ReadAllText(download) == "complete-content", "real HTTP 503 retries then atomic replacement");
            // Temporary .part files from the failed attempts must not be left in root.
            check(Directory.GetFiles(root, "*.part").Length == 0, "download attempts clean partial files");
            listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // This server accepts each connection, sends nothing and holds it for 250 ms, longer
            // than the 0.1 timeout, so all three attempts time out.
            serverTask = Task.Run(async () =>
            {
                for (int i = 0; i < 3; i++)
                using (TcpClient c = await listener.AcceptTcpClientAsync())
                {
                    await Task.Delay(250);
                }
            });
            bool stalled = false;
            try { await Transfer.Download("http://127.0.0.1:" + port + "/stall", download, s => { }, CancellationToken.None, 0.1, 0); }
            catch (Exception ex) { stalled = ex.Message.Contains("3") && ex.InnerException is TimeoutException; }
            await serverTask;
            listener.Stop();
            // Failed attempts must leave the earlier downloaded content in place.
            check(stalled && File.ReadAllText(download) == "complete-content", "real HTTP timeout retries preserve previous file");
            // The destination lies inside the source, so copying would feed on its own output.
            expectThrow(() => ModFiles.CopyTree(source, Path.Combine(source, "recursive")), "recursive copy rejected");
            string html = Path.Combine(baseDir, "workshop.html");
            if (File.Exists(html)) check(SteamWorkshop.ParseSearch(File.ReadAllText(html)).Count > 0, "real Steam search HTML fixture parsed");
            expectThrow(() => SteamWorkshop.Id("https://evil.example/?id=123"), "non-Steam URL rejected");
            // consumer_app_id 730 is not the expected game, so detail parsing must refuse the
            // item.
            expectThrow(() => SteamWorkshop.ParseDetail("{\"response\":{\"publishedfiledetails\":[{\"publishedfileid\":\"123\",\"result\":1,\"consumer_app_id\":730}]}}", "123"), "wrong-game workshop item rejected");
            if (live)
            {
                var results = await SteamWorkshop.Search("UE4SS", 1, CancellationToken.None);
                check(results.Count > 0, "LIVE Steam keyword search returns results");
                WorkshopItem detail = await SteamWorkshop.Detail(results[0].Id, CancellationToken.None);
                check(detail.Id == results[0].Id && !string.IsNullOrEmpty(detail.Title), "LIVE Steam detail endpoint verifies Palworld item");
                // Saves the live search results, one id and title per line, as a sample file.
                File.WriteAllText(Path.Combine(baseDir, "联网搜索样例.txt"), string.Join("\r\n", results.Select(x => x.Id + " " + x.Title)), Encoding.UTF8);
            }
            // Reached only when every check passed, so the report lists only PASS lines.
            File.WriteAllLines(Path.Combine(baseDir, "模组与重试测试.txt"), output, Encoding.UTF8);
        }
    }
}
