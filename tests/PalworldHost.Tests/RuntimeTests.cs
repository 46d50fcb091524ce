/*
 * Clicks the VC++ runtime button while the download cannot be reached. It checks that the log tab
 * comes forward with the download line, and that a single message reports three failed attempts.
 * It also checks that RuntimeCache is left with no file.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PalworldHost.Tests
{
    public class RuntimeTests
    {
        [Fact] // J8: Microsoft's download is not reachable here, so the installer must never run
        public void RuntimeInstallShowsTheLogAndRunsNothingWhenTheDownloadFails()
        {
            Ui.Run(() => { using (var app = new App()) {
                app.Click("安装 VC++ x64 运行库");
                Assert.Equal("运行日志", app.F<TabControl>("tabs").SelectedTab.Text);
                Assert.Contains("正在下载微软官方 VC++ x64 运行库……", app.LogText);
                Assert.StartsWith("下载 vc_redist.x64.exe连续 3 次未完成", app.Messages.Single());
                Assert.Empty(Directory.GetFiles(Path.Combine(app.Home, "RuntimeCache")));
            } });
        }
    }
}
