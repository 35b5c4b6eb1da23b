using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HelbreathLauncher
{
    /// <summary>
    /// The choices made in the DISPLAY, THEME and MUSIC panes, saved as JSON in the launcher's
    /// own data folder (beside the Game subfolder), where the game reads them on startup.
    /// </summary>
    [Serializable]
    public class LauncherSettings
    {
        // Option lists for the setting rows; the saved indices point into them. The aspect ratio
        // is fixed at 4:3, so only 4:3 sizes are offered.
        public static readonly string[] kResolutions = { "640x480", "800x600", "1024x768", "1280x960", "1600x1200" };
        public static readonly string[] kWindowModes = { "Windowed", "Fullscreen", "Borderless" };
        public static readonly string[] kVsync = { "On", "Off" };
        // Marble is the only fully built UI theme so far.
        public static readonly string[] kThemes = { "Marble", "Obsidian", "Parchment" };

        public int displayResolutionIndex;
        public int displayWindowModeIndex;
        public int displayVsyncIndex;
        public int themeUIIndex;
        // Preview volume, 0..1.
        public float musicVolume = 0.5f;
        public List<string> musicTrackPaths = new List<string>();

        /// <summary>
        /// The launcher's data folder, %LOCALAPPDATA%\HeldenianJourney: the folder that
        /// UpdaterClient's default install folder sits in.
        /// </summary>
        public static string DataDir
        {
            get
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(localAppData, "HeldenianJourney");
            }
        }

        private static string FilePath => Path.Combine(DataDir, "settings.json");

        /// <summary>The saved settings, or the defaults when the file is missing or can't be read.</summary>
        public static LauncherSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    LauncherSettings saved = JsonUtility.FromJson<LauncherSettings>(File.ReadAllText(FilePath));
                    if (saved != null) return saved;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LauncherSettings] could not read " + FilePath + ", using the defaults: " + e.Message);
            }
            return new LauncherSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(FilePath, JsonUtility.ToJson(this));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LauncherSettings] could not save " + FilePath + ": " + e.Message);
            }
        }
    }
}
