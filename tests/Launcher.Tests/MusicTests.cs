/*
 * Exercises the launcher's MUSIC tab against a settings file that the constructor writes before
 * any test calls Start. The file lists a real WAV and a path with no file behind it, at music
 * volume 0.3. Each test opens the tab and clicks through it, then checks the row layout and text,
 * the preview AudioSource on the launcher object, the volume readout and fill bar, and the saved
 * settings. The constructor must run first because the launcher reads the settings and the WAV at
 * Start.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Launcher.Tests
{
    public class MusicTests : LauncherTest
    {
        /// <summary>
        /// _track is written to disk below, but _missing is never created, so the playlist holds
        /// one path with no file behind it.
        /// </summary>
        private readonly string _track, _missing;

        public MusicTests()
        {
            _track = Path.Combine(Temp, "tone.wav");
            _missing = Path.Combine(Temp, "gone.ogg");
            // A short, silent 8 kHz mono WAV.
            using (BinaryWriter w = new BinaryWriter(File.Create(_track)))
            {
                // The RIFF size 36 + 800 counts the rest of the header plus the data bytes, and
                // the fmt chunk that follows is 16 bytes long.
                w.Write("RIFF"u8); w.Write(36 + 800); w.Write("WAVEfmt "u8); w.Write(16);
                // PCM format 1, one channel, 8000 samples/s, 8000 bytes/s, block align 1 and 8
                // bits per sample, so the 800 data bytes below last 800 / 8000 = 0.1 s.
                w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
                w.Write("data"u8); w.Write(800); w.Write(new byte[800]);
            }
            // Serialize quotes and escapes each path so the settings text stays valid JSON; row 0
            // is _track and row 1 is _missing, which the row indices in the tests rely on.
            SaveSettings("{\"musicVolume\":0.3,\"musicTrackPaths\":[" +
                System.Text.Json.JsonSerializer.Serialize(_track) + "," + System.Text.Json.JsonSerializer.Serialize(_missing) + "]}");
        }

        /// <summary>
        /// The preview player is read straight from the launcher's own object, so tests can check
        /// its clip, volume and playing state directly.
        /// </summary>
        private AudioSource Preview => Launcher.GetComponent<AudioSource>();

        // The tab of the same name comes first.
        private static void ClickRowPlay(int row) => Player.Click(Buttons("PLAY").Where(b => b.transform.parent.name == "ListBG").ElementAt(row));

        private void AssertInsideList(Transform t)
        {
            // Both rects are in the same canvas space, so containment is a plain edge comparison,
            // and a child touching an edge still counts as inside.
            Rect list = CanvasRect(Find("ListBG")), r = CanvasRect(t);
            Assert.True(r.x >= list.x && r.y >= list.y && r.x + r.width <= list.x + list.width && r.y + r.height <= list.y + list.height,
                t.name + " lies outside the list");
        }

        [Fact]
        public void PlaylistRowsSitInTheListAndRemoveAndClearSave()
        {
            Start();
            Click("MUSIC");
            Transform list = Find("ListBG");
            Assert.Equal(6, list.childCount);
            // Every child of ListBG is checked, not only the text rows.
            for (int i = 0; i < list.childCount; i++) AssertInsideList(list.GetChild(i));
            Assert.Equal(new Rect(230, 316, 460, 18), CanvasRect(Find("Row_0")));
            // Rows are numbered from 1 and show the file name only, not the full path.
            Assert.Equal("2. gone.ogg", TextOf("Row_1"));

            // No dialog on this system: ADD TRACKS picks nothing and the list stays.
            Click("ADD TRACKS");
            // Removing row 0 renumbers the remaining track to 1 and saves the shorter list at
            // once.
            Click("REMOVE", 0);
            Assert.Equal("1. gone.ogg", TextOf("Row_0"));
            Assert.Null(Find("Row_1"));
            Assert.Equal(new[] { _missing }, Saved("musicTrackPaths").EnumerateArray().Select(e => e.GetString()));

            Click("CLEAR LIST");
            Assert.Equal(0, Saved("musicTrackPaths").GetArrayLength());
            // After CLEAR LIST the list holds a single child, the Empty_None entry.
            Assert.Equal(1, list.childCount);
            AssertInsideList(Find("Empty_None"));
            Assert.Contains("(no tracks added", Player.Describe());
        }

        [Fact]
        public void PreviewPlaysTheTrackAtTheSavedVolumeAndStops()
        {
            Start();
            Click("MUSIC");
            ClickRowPlay(0);
            // The clip may take several frames to load, so frames run until playback starts rather
            // than for a fixed count.
            RunUntil(() => Preview.isPlaying);
            Assert.NotNull(Preview.clip);
            Assert.Equal(0.3f, Preview.volume, 3);

            Click("STOP PREVIEW");
            Assert.False(Preview.isPlaying);

            ClickRowPlay(1);
            // _missing has no file, so about 50 frames of roughly 5 ms each pass without the
            // preview starting.
            for (int i = 0; i < 50; i++) { Player.Frame(); System.Threading.Thread.Sleep(5); }
            Assert.False(Preview.isPlaying);
        }

        [Fact]
        public void VolumeStepsByATenthStopsAtTheEndsAndSaves()
        {
            Start();
            Click("MUSIC");
            RectTransform fill = Find("VFill").GetComponent<RectTransform>();
            Assert.Equal("30%", TextOf("VolPct"));

            // Three steps take 0.3 down to 0, and the fourth is held at the floor.
            for (int i = 0; i < 4; i++) Click("-");
            Assert.Equal("0%", TextOf("VolPct"));
            Assert.Equal(0f, fill.sizeDelta.x, 3);
            Assert.Equal(0f, Saved("musicVolume").GetSingle(), 3);

            Click("+");
            Assert.Equal("10%", TextOf("VolPct"));
            Assert.Equal(0.1f, Preview.volume, 3);
            // From 0.1, nine steps reach 1.0 and the tenth is held at the top; the fill width
            // scales as volume × 316, so it is 316 at 100%.
            for (int i = 0; i < 10; i++) Click("+");
            Assert.Equal("100%", TextOf("VolPct"));
            Assert.Equal(316f, fill.sizeDelta.x, 3);
            // This comparison uses no tolerance, so the top step must land on 1.0 itself rather
            // than on a sum of tenths near it.
            Assert.Equal(1f, Saved("musicVolume").GetSingle());
        }
    }
}
