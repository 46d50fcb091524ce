/*
 * Checks the settings tab against a server folder prepared by Ui.Server. It covers the display
 * names, password masking, search filtering and number checks. It also covers saving to both
 * PalWorldSettings.ini and tool-settings.json, the raw-text round trip, and stored startup
 * options. Row finds a grid row by the ini key in column 2; column 1 holds the display name and
 * column 3 the value.
 */
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace PalworldHost.Tests
{
    public class SettingsTests
    {
        static App Loaded()
        {
            var app = new App(); var server = Ui.Server(app.Home);
            app.F<TextBox>("rootBox").Text = server; app.Click("应用目录");
            return app;
        }
        /// <summary>
        /// First throws when no row carries the key, so a missing key fails the test at once.
        /// </summary>
        static DataGridViewRow Row(App app, string key) { return app.F<DataGridView>("grid").Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[2].Value == key); }
        static string Ini(App app) { return File.ReadAllText(Path.Combine(app.Opt.Root, "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini")); }

        [Fact] // J9
        public void SettingsGridNamesMasksFiltersAndSaves()
        {
            Ui.Run(() => { using (var app = Loaded()) {
                Assert.Equal("服务器名称", Row(app, "ServerName").Cells[1].Value);
                var password = Row(app, "AdminPassword").Cells[3];
                // The password cell shows eight dots until 显示密码 is checked; after that it shows
                // the real value.
                Assert.Equal("••••••••", password.FormattedValue);
                ((CheckBox)app.Find("显示密码")).Checked = true;
                Assert.Equal("secret", password.FormattedValue);
                app.F<TextBox>("search").Text = "REST";
                // Searching REST leaves exactly the two REST keys visible, in grid order.
                Assert.Equal(new[] { "RESTAPIEnabled", "RESTAPIPort" }, app.F<DataGridView>("grid").Rows.Cast<DataGridViewRow>().Where(r => r.Visible).Select(r => (string)r.Cells[2].Value));
                Row(app, "ExpRate").Cells[3].Value = "fast"; app.Click("保存设置");
                // A value that is not a number is refused with a message naming the key.
                Assert.Contains("ExpRate：请输入有效数字。", app.Messages);
                // The player count is saved twice: as ServerPlayerMaxNum in the ini and as Players
                // in tool-settings.json.
                Row(app, "ExpRate").Cells[3].Value = "2.5"; app.F<NumericUpDown>("players").Value = 12; app.Click("保存设置");
                Assert.Contains("ExpRate=2.5", Ini(app)); Assert.Contains("ServerPlayerMaxNum=12", Ini(app));
                Assert.Equal(12, new JavaScriptSerializer().Deserialize<Options>(File.ReadAllText(Path.Combine(app.Home, "tool-settings.json"))).Players);
                Row(app, "ExpRate").Cells[3].Value = "3"; app.Click("保存设置");
                // The one Settings_*.ini backup still holds 2.5, while the ini now holds 3.
                Assert.Contains("ExpRate=2.5", File.ReadAllText(Directory.GetFiles(Path.Combine(app.Home, "Backups"), "Settings_*.ini").Single()));
                Assert.Contains("ExpRate=3", Ini(app));
            } });
        }

        [Fact] // J10
        public void RawTextRoundTripsAndMalformedTextReplacesNothing()
        {
            Ui.Run(() => { using (var app = Loaded()) {
                var raw = app.F<TextBox>("raw");
                Row(app, "ServerName").Cells[3].Value = "新的服务器"; app.Click("从表单生成原文");
                Assert.Contains("ServerName=\"新的服务器\"", raw.Text);
                // The ini holds ExpRate as 1.000000; the raw text edits it to 4, and applying
                // carries that into the grid.
                raw.Text = raw.Text.Replace("ExpRate=1.000000", "ExpRate=4"); app.Click("将原文应用到表单");
                Assert.Equal("4", Row(app, "ExpRate").Cells[3].Value);
                // Raw text missing its closing parenthesis is refused, and the grid keeps 4.
                raw.Text = "OptionSettings=(ExpRate=9"; app.Click("将原文应用到表单");
                Assert.Contains("OptionSettings 缺少右括号。", app.Messages);
                Assert.Equal("4", Row(app, "ExpRate").Cells[3].Value);
            } });
        }

        [Fact] // J20
        public void StartupOptionsAreStoredAndWorkerThreadsNeedLegacyArguments()
        {
            Ui.Run(() => { using (var app = Loaded()) {
                app.F<CheckBox>("legacy").Checked = true; app.F<CheckBox>("gameApi").Checked = true; app.F<NumericUpDown>("workers").Value = 4;
                app.Click("保存设置");
                var saved = new JavaScriptSerializer().Deserialize<Options>(File.ReadAllText(Path.Combine(app.Home, "tool-settings.json")));
                Assert.True(saved.LegacyPerfArgs && saved.EnableGameDataApi); Assert.Equal(4, saved.WorkerThreads);
                app.F<CheckBox>("legacy").Checked = false; app.Click("保存设置");
                // An empty PalServer.exe lets the start click go past the install step and reach
                // the option checks.
                File.WriteAllText(Path.Combine(app.Opt.Root, "PalServer.exe"), "");
                app.Click("一键开服");
                // Saving accepted 4 workers with legacy off, but starting refuses it.
                Assert.Contains("指定工作线程数时请启用旧版多线程性能参数。", app.Messages);
            } });
        }
    }
}
