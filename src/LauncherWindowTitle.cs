using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace HelbreathLauncher
{
    /// <summary>
    /// Names the launcher's window after the game. On Windows, after the first frame the
    /// player's window is the process's active window; other systems are left as they are.
    /// </summary>
    public static class LauncherWindowTitle
    {
        internal const string Title = "Heldenian Journey Launcher";

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetWindowText(IntPtr hWnd, string lpString);

        /// <summary>Never throws: a failure is only logged, so the update check still runs.</summary>
        public static void Apply()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
            try
            {
                IntPtr window = GetActiveWindow();
                if (window == IntPtr.Zero || !SetWindowText(window, Title))
                    Debug.LogWarning("[LauncherWindowTitle] could not set the window title (error " + Marshal.GetLastWin32Error() + ")");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LauncherWindowTitle] " + e.Message);
            }
        }
    }
}
