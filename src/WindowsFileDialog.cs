using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace HelbreathLauncher
{
    /// <summary>
    /// The system's Open dialog (comdlg32) for picking several existing files. On systems other
    /// than Windows nothing is shown and OpenFiles returns null, as for a cancelled dialog.
    /// </summary>
    public static class WindowsFileDialog
    {
        private const int OFN_NOCHANGEDIR = 0x00000008;
        private const int OFN_ALLOWMULTISELECT = 0x00000200;
        private const int OFN_PATHMUSTEXIST = 0x00000800;
        private const int OFN_FILEMUSTEXIST = 0x00001000;
        private const int OFN_EXPLORER = 0x00080000;
        // Characters in the buffer that receives the picked names.
        private const int FILE_BUFFER_CHARS = 65536;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string lpstrFilter;
            public IntPtr lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public IntPtr lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public string lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetOpenFileName(ref OpenFileName ofn);

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        /// <param name="filter">"Label|patterns|Label|patterns", e.g. "Audio (*.wav)|*.wav|All files (*.*)|*.*".</param>
        /// <returns>The full path of each file picked, or null when the player cancels.</returns>
        public static string[] OpenFiles(string title, string filter)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return null;

            IntPtr buffer = Marshal.AllocHGlobal(FILE_BUFFER_CHARS * 2);
            try
            {
                Marshal.WriteInt16(buffer, 0);
                OpenFileName ofn = new OpenFileName
                {
                    lStructSize = Marshal.SizeOf(typeof(OpenFileName)),
                    hwndOwner = GetActiveWindow(),
                    // Each '|' becomes the null that separates the filter's strings; the
                    // marshaller's own terminator then ends the list with two.
                    lpstrFilter = filter.Replace('|', '\0') + "\0",
                    nFilterIndex = 1,
                    lpstrFile = buffer,
                    nMaxFile = FILE_BUFFER_CHARS,
                    lpstrTitle = title,
                    Flags = OFN_EXPLORER | OFN_ALLOWMULTISELECT | OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR
                };
                if (!GetOpenFileName(ref ofn)) return null;

                // The buffer holds null-separated strings, ended by an empty one: one file's full
                // path, or the folder followed by the name of each file picked.
                List<string> parts = new List<string>();
                int offset = 0;
                while (true)
                {
                    string part = Marshal.PtrToStringUni(IntPtr.Add(buffer, offset * 2));
                    if (string.IsNullOrEmpty(part)) break;
                    parts.Add(part);
                    offset += part.Length + 1;
                }
                if (parts.Count <= 1) return parts.ToArray();

                string[] paths = new string[parts.Count - 1];
                for (int i = 1; i < parts.Count; i++)
                    paths[i - 1] = Path.Combine(parts[0], parts[i]);
                return paths;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
