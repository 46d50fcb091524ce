/*
 * Checks the filter in front of the mod-page button. Four inputs go into workshopInput in turn,
 * and each is followed by a click. The refusal message, which asks for a numeric Workshop ID or a
 * Steam Workshop link, must appear exactly twice, once for each bad input.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PalworldHost.Tests
{
    public class LinkTests
    {
        [Fact] // J19: the desktop browser is not here, so only the link checks before it are seen
        public void ModPageLinkTakesOnlyWorkshopIdsOrSteamLinks()
        {
            Ui.Run(() => { using (var app = new App()) {
                const string refused = "请输入数字创意工坊 ID 或 Steam 创意工坊链接。";
                // These are refused: an id on a non-Steam host, and a Steam filedetails link whose
                // id mixes digits and letters.
                foreach (var input in new[] { "https://evil.example/?id=5", "https://steamcommunity.com/sharedfiles/filedetails/?id=12abc" }) { app.F<TextBox>("workshopInput").Text = input; app.Click("打开模组网页"); }
                // These are accepted: a bare number, and a Steam link whose id is all digits even
                // when further query parameters follow it.
                foreach (var input in new[] { "123", "https://steamcommunity.com/sharedfiles/filedetails/?id=123&searchtext=" }) { app.F<TextBox>("workshopInput").Text = input; app.Click("打开模组网页"); }
                Assert.Equal(2, app.Messages.Count(m => m == refused));
            } });
        }
    }
}
