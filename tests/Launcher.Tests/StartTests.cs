/*
 * Covers what the launcher shows on start and the side effects of starting once. After Create and
 * one frame there is a 900x600 window, five tabs and the initial status text; the update check
 * comes on a later frame and fails because no update host answers in these tests. Other tests
 * check that each tab shows only its own pane and marker, that the desktop shortcut is made only
 * on the first start, and where the two title plaques sit and which part of their textures they
 * show.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Launcher.Tests
{
    public class StartTests : LauncherTest
    {
        [Fact]
        public void StartShowsPlayPaneTabsAndStatusBarThenChecksForUpdates()
        {
            Create();
            // Only one frame has run, so the check hasn't happened yet and the status still reads
            // Checking for updates.
            Player.Frame();

            Assert.Equal(900, UnityEngine.Screen.width);
            Assert.Equal(600, UnityEngine.Screen.height);
            Assert.Equal(new[] { "PLAY", "DISPLAY", "THEME", "MUSIC", "VOICE" },
                Player.Buttons().Select(b => b.GetComponentInChildren<Text>().text));
            string screen = Player.Describe();
            foreach (string line in new[] { "READY TO PLAY", "Version  v0.0.0", "Status   Checking for updates...", "PATCH NOTES", "Initializing..." })
                Assert.Contains("    " + line + Environment.NewLine, screen);

            // The next frame sets the title, makes the shortcut and checks: the host is down here.
            RunUntilState(HelbreathLauncher.UpdaterClient.State.CheckFailed);
            Assert.Equal("COULD NOT CHECK", TextOf("Header"));
        }

        [Fact]
        public void EachTabShowsItsPaneAloneWithItsMarker()
        {
            Start();
            string[] tabs = { "PLAY", "DISPLAY", "THEME", "MUSIC", "VOICE" };
            string[] panes = { "PlayTab", "DisplayTab", "ThemeTab", "MusicTab", "VoiceTab" };
            // Tabs are visited in a mixed order, so a pane or marker left active by an earlier
            // click would be caught.
            foreach (int shown in new[] { 3, 1, 4, 2, 0 })
            {
                Click(tabs[shown]);
                for (int i = 0; i < tabs.Length; i++)
                {
                    Assert.Equal(i == shown, Find(panes[i]).gameObject.activeSelf);
                    Assert.Equal(i == shown, Find("TabSel_" + i).gameObject.activeSelf);
                }
            }
            Click("VOICE");
            Assert.Contains("Microphone + push-to-talk config", Player.Describe());
        }

        [Fact]
        public void DesktopShortcutIsMadeOnTheFirstStartOnly()
        {
            Start();
            string shortcut = Path.Combine(Desktop, "Heldenian Journey Launcher.url");
            // The shortcut's URL is the file URI of the running process.
            Assert.Contains("URL=" + new Uri(Environment.ProcessPath).AbsoluteUri, File.ReadAllText(shortcut));
            Assert.Equal(HelbreathLauncher.UpdaterClient.State.CheckFailed, Updater.CurrentState);

            File.Delete(shortcut);
            Start();
            // The second Start doesn't recreate the deleted shortcut, so the presence of the file
            // alone doesn't decide whether to make it.
            Assert.False(File.Exists(shortcut));
        }

        [Fact]
        public void TitlePlaqueCropsSitSideBySideCentredInTheTitleStrip()
        {
            Start();
            Transform upper = Find("PlaqueUpper"), lower = Find("PlaqueLower");
            Rect u = CanvasRect(upper), l = CanvasRect(lower);
            // Both plaques are 34 units tall, and each width keeps its crop's aspect ratio: 34 ×
            // 518 / 86 ≈ 204.8 and 34 × 505 / 115 ≈ 149.3.
            float upperW = 34f * 518 / 86, lowerW = 34f * 505 / 115;

            // The pair plus a 10-unit gap is centred in the 900-wide strip: (900 − 204.8 − 10 −
            // 149.3) / 2 ≈ 268.0, and the next line checks that the right margin is the same.
            Assert.Equal((900 - upperW - 10 - lowerW) / 2, u.x, 2);
            Assert.Equal(u.x + upperW + 10, l.x, 2);
            Assert.Equal(900 - (l.x + l.width), u.x, 2);
            Assert.Equal(new[] { 5f, 34f, upperW, 5f, 34f, lowerW }, new[] { u.y, u.height, u.width, l.y, l.height, l.width });

            // The placeholder layers are 560x170 and 560x300; v runs up from the bottom.
            Rect uv = upper.GetComponent<RawImage>().uvRect, lv = lower.GetComponent<RawImage>().uvRect;
            // uvRect is a fraction of the texture, and the crop's bottom edge lies 156 px from the
            // top, so its v origin is 1 − 156/170.
            Assert.Equal(new[] { 29f / 560, 1 - 156f / 170, 518f / 560, 86f / 170 }, new[] { uv.x, uv.y, uv.width, uv.height });
            Assert.Equal(new[] { 35f / 560, 1 - 296f / 300, 505f / 560, 115f / 300 }, new[] { lv.x, lv.y, lv.width, lv.height });
        }
    }
}
