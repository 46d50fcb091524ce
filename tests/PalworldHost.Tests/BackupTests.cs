/*
 * Drives the full-backup button through the App harness. With no Pal\Saved folder yet, the backup
 * is refused with a message. Once a save file exists, the ZIP must hold exactly that save, by its
 * relative path, plus tool-settings.json.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PalworldHost.Tests
{
    public class BackupTests
    {
        [Fact] // J11
        public void FullBackupZipsSavedFolderAndToolSettings()
        {
            Ui.Run(() => { using (var app = new App()) {
                var server = Ui.Server(app.Home); app.F<TextBox>("rootBox").Text = server;
                app.Click("创建完整备份 ZIP");
                Assert.Contains("尚未生成 Pal\\Saved，无需备份。", app.Messages);
                app.Click("应用目录");
                var world = Path.Combine(server, "Pal", "Saved", "SaveGames", "0", "ABC"); Directory.CreateDirectory(world);
                File.WriteAllText(Path.Combine(world, "Level.sav"), "world");
                app.Click("创建完整备份 ZIP");
                // Single() also proves that the refused first attempt wrote no archive.
                var zip = Directory.GetFiles(Path.Combine(app.Home, "Backups"), "Palworld_*.zip").Single();
                using (var z = ZipFile.OpenRead(zip))
                    Assert.Equal(new[] { "Pal/Saved/SaveGames/0/ABC/Level.sav", "tool-settings.json" }, z.Entries.Select(e => e.FullName).OrderBy(n => n));
            } });
        }
    }
}
