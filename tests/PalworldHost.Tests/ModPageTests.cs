/*
 * Builds mod packages on disk and drives the local mod tab through the App harness. Mod writes a
 * folder with Info.json and a Lua script, Zip packs it, and Loaded points the manager at a
 * prepared server root so Workshop resolves under it. The import test feeds zips and folders
 * through app.Pick. It checks which packages land in Mods/Workshop and which messages refuse the
 * rest. The enable test checks how PalModSettings.ini is rewritten as mods are enabled, disabled
 * and switched off together.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace PalworldHost.Tests
{
    public class ModPageTests
    {
        /// <summary>A mod package as authors ship it: Info.json and the Lua folder its rule targets.</summary>
        public static string Mod(string parent, string name, bool server, params string[] deps)
        {
            // The Scripts folder and its main.lua give the rule's ./Scripts target real content to
            // copy.
            var dir = Path.Combine(parent, name); Directory.CreateDirectory(Path.Combine(dir, "Scripts"));
            File.WriteAllText(Path.Combine(dir, "Scripts", "main.lua"), "-- " + name);
            // Info.json holds one Lua install rule: server sets IsServer, and deps become the
            // Dependencies list that enabling and dependency checks read.
            File.WriteAllText(Path.Combine(dir, "Info.json"), new JavaScriptSerializer().Serialize(new ModInfo { ModName = name, PackageName = name, Version = "1", Dependencies = deps,
                InstallRule = new[] { new InstallRule { Type = "Lua", IsServer = server, Targets = new[] { "./Scripts" } } } }));
            return dir;
        }
        /// <summary>
        /// The zip sits next to the folder as folder + ".zip" and holds the folder's contents at
        /// its root, with no top folder.
        /// </summary>
        static string Zip(string dir) { var zip = dir + ".zip"; ZipFile.CreateFromDirectory(dir, zip); return zip; }
        static App Loaded()
        {
            // Applying the root makes app.Opt.Root the prepared server folder, which Workshop and
            // the settings paths are built from.
            var app = new App(); app.F<TextBox>("rootBox").Text = Ui.Server(app.Home); app.Click("应用目录"); return app;
        }
        static string Workshop(App app) { return Path.Combine(app.Opt.Root, "Mods", "Workshop"); }
        static void Select(App app, string package)
        {
            var grid = app.F<DataGridView>("localMods"); grid.ClearSelection();
            // Rows are matched by the LocalMod kept in each row's Tag, so the list must already
            // show the package; First throws otherwise.
            grid.Rows.Cast<DataGridViewRow>().First(r => ((LocalMod)r.Tag).Package == package).Selected = true;
        }

        [Fact] // J24
        public void ImportsServerPackagesAndRefusesClientOnlyAndUnsafeOnes()
        {
            Ui.Run(() => { using (var app = Loaded()) {
                var src = Ui.Temp();
                // A package with IsServer false is refused with a message that starts with the
                // package name.
                app.Pick = Zip(Mod(src, "ClientOnly", false)); app.Click("导入 ZIP");
                Assert.Contains(app.Messages, m => m.Contains("ClientOnly：仅客户端模组"));
                app.Pick = Zip(Mod(src, "BaseMod", true)); app.Click("导入 ZIP");
                Assert.True(File.Exists(Path.Combine(Workshop(app), "BaseMod", "Scripts", "main.lua")));
                // A successful import leaves at least one backup folder under ModBackups in home.
                Assert.NotEmpty(Directory.GetDirectories(Path.Combine(app.Home, "ModBackups")));
                // Info.json is rewritten so the only target climbs out with ../, and the import
                // must call the path unsafe.
                var bad = Mod(src, "Bad", true); File.WriteAllText(Path.Combine(bad, "Info.json"), "{\"PackageName\":\"Bad\",\"InstallRule\":[{\"Type\":\"Lua\",\"IsServer\":true,\"Targets\":[\"../escape\"]}]}");
                app.Pick = bad; app.Click("导入文件夹 / 订阅");
                Assert.Contains(app.Messages, m => m.StartsWith("Bad：模组路径不安全"));
                // The layout nests as content/1623730/Feature, and Feature depends on BaseMod,
                // which the earlier import already installed.
                var content = Path.Combine(src, "content"); Mod(Path.Combine(content, "1623730"), "Feature", true, "BaseMod");
                app.Pick = content; app.Click("导入文件夹 / 订阅");
                Assert.True(File.Exists(Path.Combine(Workshop(app), "Feature", "Info.json")));
                // Neither refused package left a folder in Workshop.
                Assert.False(Directory.Exists(Path.Combine(Workshop(app), "Bad")) || Directory.Exists(Path.Combine(Workshop(app), "ClientOnly")));
            } });
        }

        [Fact] // J25
        public void EnablesWithDependenciesFirstDisablesAndNamesMissingOnes()
        {
            Ui.Run(() => { using (var app = Loaded()) {
                var settings = Path.Combine(app.Opt.Root, "Mods", "PalModSettings.ini");
                Mod(Workshop(app), "BaseMod", true); Mod(Workshop(app), "Feature", true, "BaseMod"); Mod(Workshop(app), "Needy", true, "Ghost");
                // The file starts with the global switch off, an unrelated key and a second
                // section, so the rewrite can be seen to keep what it does not own.
                File.WriteAllText(settings, "[PalModSettings]\r\nbGlobalEnableMod=false\r\nKeep=1\r\n[Other]\r\nX=1");
                app.Click("刷新列表"); Select(app, "Feature"); app.Click("启用选中（含前置）");
                Assert.Contains("全局模组当前为关闭；启用选中模组会让所有已启用模组在下次启动时生效。是否打开开关？", app.Messages);
                // Keep=1 stays first, the switch follows set to true, and ActiveModList lists the
                // dependency BaseMod before Feature, all still ahead of [Other].
                Assert.Equal("[PalModSettings]\r\nKeep=1\r\nbGlobalEnableMod=true\r\nActiveModList=BaseMod\r\nActiveModList=Feature\r\n[Other]\r\nX=1", File.ReadAllText(settings));
                Select(app, "Needy");
                Assert.Contains("缺失依赖：Ghost", app.F<RichTextBox>("localDetail").Text);
                app.Click("搜索缺失依赖"); Assert.Contains("缺失前置：Ghost。", app.LogText);
                // Enabling Needy is refused while Ghost is not installed.
                app.Click("启用选中（含前置）"); Assert.Contains(app.Messages, m => m.StartsWith("缺少依赖 / 模组：Ghost"));
                Select(app, "Feature"); app.Click("停用选中");
                Assert.DoesNotContain("ActiveModList=Feature", File.ReadAllText(settings));
                app.Click("关闭全部模组");
                // Closing all mods turns the switch off but keeps BaseMod's ActiveModList line,
                // and the mod folders stay on disk.
                Assert.Contains("bGlobalEnableMod=false\r\nActiveModList=BaseMod\r\n", File.ReadAllText(settings));
                Assert.True(Directory.Exists(Path.Combine(Workshop(app), "Feature")));
            } });
        }
    }
}
