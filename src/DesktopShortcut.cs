using System;
using System.IO;
using UnityEngine;

namespace HelbreathLauncher
{
    /// <summary>
    /// Puts a shortcut to this launcher on the user's desktop on the first start only: an
    /// Internet Shortcut (.url) with a file URL to the launcher's executable.
    /// </summary>
    public static class DesktopShortcut
    {
        // Made once the shortcut exists, so a shortcut the player deleted is not made again.
        private static string MarkerPath => Path.Combine(LauncherSettings.DataDir, "desktop-shortcut.created");

        /// <summary>Never throws: a failure is only logged, so the update check still runs.</summary>
        public static void EnsureCreatedOnce()
        {
            try
            {
                if (File.Exists(MarkerPath)) return;
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrEmpty(desktop))
                {
                    Debug.LogWarning("[DesktopShortcut] the system reports no desktop folder; no shortcut made.");
                    return;
                }

                string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                string shortcut = Path.Combine(desktop, LauncherWindowTitle.Title + ".url");
                File.WriteAllText(shortcut, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\n");

                Directory.CreateDirectory(LauncherSettings.DataDir);
                File.WriteAllText(MarkerPath, shortcut);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DesktopShortcut] " + e.Message);
            }
        }
    }
}
