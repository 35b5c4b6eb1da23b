/*
 * Checks the option rows on the DISPLAY and THEME tabs and how their choices persist. Each arrow
 * click steps one row's value and wraps at either end, and the new index is saved at once. A
 * second Start then reads the file back. A file that isn't valid JSON gives defaults, and an
 * out-of-range index is shown clamped while the stored number stays as written.
 */
using Xunit;

namespace Launcher.Tests
{
    public class SettingsTests : LauncherTest
    {
        [Fact]
        public void DisplayAndThemeRowsStepWrapSaveAtOnceAndReadBackAtTheNextStart()
        {
            Start();
            Click("DISPLAY");
            Assert.Equal("640x480", TextOf("V_Resolution"));

            // Buttons "<" and ">" come in row order: Resolution, Window mode, VSync.
            Click("<", 0);
            // From index 0, "<" wraps to the last resolution at index 4, so there are five
            // resolutions.
            Assert.Equal("1600x1200", TextOf("V_Resolution"));
            Assert.Equal(4, Saved("displayResolutionIndex").GetInt32());
            Click(">", 0);
            // Two ">" clicks go from 4 to 0 by wrapping, then from 0 to 1.
            Click(">", 0);
            Assert.Equal("800x600", TextOf("V_Resolution"));
            Assert.Equal(1, Saved("displayResolutionIndex").GetInt32());
            Click(">", 1);
            Click(">", 1);
            Click(">", 1);
            Assert.Equal("Windowed", TextOf("V_Window mode"));
            // This "<" undoes the third ">" on Window mode and leaves Borderless, which the
            // restart below confirms.
            Click("<", 1);
            Click("<", 2);
            Assert.Equal("Off", TextOf("V_VSync"));

            Click("THEME");
            Click(">");
            Assert.Equal("Obsidian", TextOf("V_UI theme"));
            // The default theme is index 0, so one step gives 1.
            Assert.Equal(1, Saved("themeUIIndex").GetInt32());

            Start();
            Assert.Equal("800x600", TextOf("V_Resolution"));
            Assert.Equal("Borderless", TextOf("V_Window mode"));
            Assert.Equal("Off", TextOf("V_VSync"));
            Assert.Equal("Obsidian", TextOf("V_UI theme"));
        }

        [Fact]
        public void UnreadableFileGivesDefaultsAndOutOfRangeIndexShowsClamped()
        {
            SaveSettings("{ not json");
            Start();
            Assert.Equal("640x480", TextOf("V_Resolution"));
            // The default music volume shows as 50% when the file can't be parsed.
            Assert.Equal("50%", TextOf("VolPct"));

            SaveSettings("{\"displayResolutionIndex\":99,\"themeUIIndex\":-3}");
            Start();
            // 99 is shown as the last resolution, and -3 as index 0, Marble.
            Assert.Equal("1600x1200", TextOf("V_Resolution"));
            Assert.Equal("Marble", TextOf("V_UI theme"));
            // Start doesn't write the clamped value back, so the file still holds 99.
            Assert.Equal(99, Saved("displayResolutionIndex").GetInt32());
        }
    }
}
