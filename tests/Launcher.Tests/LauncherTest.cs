/*
 * Shared fixture for the launcher tests. LauncherTest points HOME and the XDG folders at a fresh
 * temporary folder, so the launcher's data, desktop and install folders land there. It saves the
 * environment variables it changes and restores them on Dispose, and it drives the scene through
 * Player by stepping frames until a condition holds. Its helpers find buttons and elements, read
 * or plant settings.json, and build manifests whose sizes and SHA-256 hashes match the files
 * WriteFiles writes. UpdateHost serves a folder from Kestrel on a free loopback port, sets
 * HJ_LAUNCHER_UPDATE_URL to it and records every request; Publish puts the game files and their
 * manifest there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HelbreathLauncher;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The engine stand-in and the environment variables are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    /// <summary>
    /// Starts the launcher as example/ does, with its data, desktop and install folders in a
    /// temporary folder and the update host on this machine (by default one that is down).
    /// </summary>
    public abstract class LauncherTest : IDisposable
    {
        private static readonly string[] Variables =
            { "HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "HJ_LAUNCHER_INSTALL_DIR", "HJ_LAUNCHER_UPDATE_URL", "HJ_LAUNCHER_AUTOUPDATE" };
        /// <summary>
        /// Captured when the fields are set, before the constructor body overwrites them; an unset
        /// variable is saved as null, and setting null on Dispose removes it again.
        /// </summary>
        private readonly Dictionary<string, string> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        protected readonly string Temp = Directory.CreateTempSubdirectory("launcher-test").FullName;
        protected readonly string DataDir, Desktop, InstallDir;
        protected GameObject Launcher;

        protected LauncherTest()
        {
            // On systems other than Windows, .NET finds the desktop through the XDG config, here a
            // folder that does not exist, and so falls back to HOME/Desktop, which is this folder.
            Desktop = Directory.CreateDirectory(Path.Combine(Temp, "home", "Desktop")).FullName;
            // LocalApplicationData resolves to XDG_DATA_HOME there, so this matches
            // LauncherSettings.DataDir; the HeldenianJourney folder itself is not made here.
            DataDir = Path.Combine(Directory.CreateDirectory(Path.Combine(Temp, "data")).FullName, "HeldenianJourney");
            InstallDir = Path.Combine(Temp, "game");
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Temp, "home"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
            Environment.SetEnvironmentVariable("HJ_LAUNCHER_INSTALL_DIR", InstallDir);
            Environment.SetEnvironmentVariable("HJ_LAUNCHER_UPDATE_URL", "http://127.0.0.1:1");
            // Null removes the variable, so an auto-update setting from the surrounding shell
            // cannot reach the test.
            Environment.SetEnvironmentVariable("HJ_LAUNCHER_AUTOUPDATE", null);
        }

        public virtual void Dispose()
        {
            Player.Reset();
            foreach (KeyValuePair<string, string> v in _saved) Environment.SetEnvironmentVariable(v.Key, v.Value);
            // A file still held open can make the delete fail; a leftover temporary folder is then
            // tolerated.
            try { Directory.Delete(Temp, true); } catch (IOException) { }
        }

        /// <summary>
        /// Null until the launcher has added the UpdaterClient component, which is why Start tests
        /// for null first.
        /// </summary>
        protected UpdaterClient Updater => Launcher.GetComponent<UpdaterClient>();

        /// <summary>A new scene with the launcher's GameObject, as example/ makes it; no frame run yet.</summary>
        protected void Create()
        {
            Player.Reset();
            Launcher = new GameObject("Launcher");
            Launcher.AddComponent<LauncherUI>();
        }

        /// <summary>A new scene with the launcher, run until its update check has an answer.</summary>
        protected void Start()
        {
            Create();
            // Any state other than Idle or Checking counts as an answer, error states included.
            RunUntil(() => Updater != null && Updater.CurrentState != UpdaterClient.State.Idle
                && Updater.CurrentState != UpdaterClient.State.Checking);
        }

        protected static void RunUntil(Func<bool> done, double seconds = 20)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                // On timeout the assertion message carries the screen as Player.Describe gives it.
                Assert.True(DateTime.UtcNow < until, "timed out; the screen:\n" + Player.Describe());
                Player.Frame();
                // The short sleep lets the worker tasks that run web requests progress between
                // frames.
                Thread.Sleep(2);
            }
        }

        protected void RunUntilState(UpdaterClient.State state) => RunUntil(() => Updater.CurrentState == state);

        /// <summary>
        /// Matches the exact, case-sensitive text of the first Text under each button, in
        /// Player.Buttons order.
        /// </summary>
        protected static List<Button> Buttons(string label) =>
            Player.Buttons().Where(b => b.GetComponentInChildren<Text>().text == label).ToList();

        /// <summary>
        /// nth counts only among buttons with that label; too few of them throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected static void Click(string label, int nth = 0) => Player.Click(Buttons(label)[nth]);

        /// <summary>
        /// Depth-first, parent before children, so the first match in that order wins; null when
        /// there is none.
        /// </summary>
        protected Transform Find(string name, Transform under = null)
        {
            under = under ?? Launcher.transform;
            if (under.name == name) return under;
            for (int i = 0; i < under.childCount; i++)
            {
                Transform found = Find(name, under.GetChild(i));
                if (found != null) return found;
            }
            return null;
        }

        protected string TextOf(string name) => Find(name).GetComponent<Text>().text;

        /// <summary>The canvas rect of an element: top-left corner (y down) and size.</summary>
        protected static Rect CanvasRect(Transform t)
        {
            // Sums anchoredPosition from the element up to the root and flips y so that down is
            // positive: a parent at (10, -20) holding a child at (5, -5) gives x 15 and y 25.
            // Every ancestor must be a RectTransform, or the cast throws.
            float x = 0, y = 0;
            for (Transform p = t; p != null; p = p.parent)
            {
                x += ((RectTransform)p).anchoredPosition.x;
                y -= ((RectTransform)p).anchoredPosition.y;
            }
            Vector2 size = ((RectTransform)t).sizeDelta;
            return new Rect(x, y, size.x, size.y);
        }

        /// <summary>
        /// Reads the file anew on each call; GetProperty throws KeyNotFoundException when the field
        /// is absent.
        /// </summary>
        protected JsonElement Saved(string field) =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(DataDir, "settings.json"))).RootElement.GetProperty(field);

        /// <summary>
        /// Writes the JSON as given, so a test can plant partial or malformed settings before
        /// Create.
        /// </summary>
        protected void SaveSettings(string json)
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(Path.Combine(DataDir, "settings.json"), json);
        }

        internal static string Sha(string content) => Sha(Encoding.UTF8.GetBytes(content));
        /// <summary>
        /// Lower-case hex, the form the manifests built here carry.
        /// </summary>
        internal static string Sha(byte[] content) => Convert.ToHexStringLower(SHA256.HashData(content));

        /// <summary>A manifest listing each path with the size and SHA256 of the content after it.</summary>
        internal static string Manifest(string version, params string[] pathsAndContents)
        {
            // Arguments come in path, content pairs. Size is the UTF-8 byte count, the same bytes
            // that File.WriteAllText writes in WriteFiles, so a pair "a.txt", "hi" is listed with
            // size 2. The version and paths are inserted without escaping, so they must not
            // contain a quote or a backslash.
            var files = new List<string>();
            for (int i = 0; i < pathsAndContents.Length; i += 2)
                files.Add($"{{\"path\":\"{pathsAndContents[i]}\",\"size\":{Encoding.UTF8.GetByteCount(pathsAndContents[i + 1])},\"sha256\":\"{Sha(pathsAndContents[i + 1])}\"}}");
            return $"{{\"version\":\"{version}\",\"files\":[{string.Join(",", files)}]}}";
        }

        internal static void WriteFiles(string dir, params string[] pathsAndContents)
        {
            for (int i = 0; i < pathsAndContents.Length; i += 2)
            {
                string path = Path.Combine(dir, pathsAndContents[i]);
                // Makes the subfolders of a nested path such as "maps/a.map".
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, pathsAndContents[i + 1]);
            }
        }
    }

    /// <summary>
    /// A loopback update host for one test, which points the launcher at itself: serves its
    /// folder with byte ranges and logs each request's path and Range header. It can ignore
    /// Range, and hold back the game files.
    /// </summary>
    public sealed class UpdateHost : IDisposable
    {
        private readonly WebApplication _app;
        public readonly string Root;
        /// <summary>
        /// Filled from server threads, so every access takes a lock on the list.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public bool IgnoreRange;
        public int DelayMs;

        public UpdateHost(string root)
        {
            Root = Directory.CreateDirectory(root).FullName;
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            // Port 0 lets the system pick a free port; _app.Urls reports the bound address once
            // the app has started.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            _app = builder.Build();
            _app.Use(async (context, next) =>
            {
                // An entry reads "/game/a.txt bytes=5-", or just the path when no Range header
                // came, Trim removing the trailing space.
                lock (Requests) Requests.Add((context.Request.Path + " " + context.Request.Headers.Range).Trim());
                // Removing the header before the static files run makes the whole file come back
                // with status 200.
                if (IgnoreRange) context.Request.Headers.Remove("Range");
                // Only game files are held back; the manifest is answered at once, and a DelayMs
                // of 0 adds no wait.
                if (context.Request.Path.StartsWithSegments("/game")) await Task.Delay(DelayMs);
                await next(context);
            });
            _app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Root), ServeUnknownFileTypes = true });
            // Blocks until the server listens, so Urls holds the real port on the next line.
            _app.StartAsync().Wait();
            // This variable is one LauncherTest saves, so the test's Dispose restores it.
            Environment.SetEnvironmentVariable("HJ_LAUNCHER_UPDATE_URL", _app.Urls.First());
        }

        /// <summary>Serves the files under /game/ and a manifest that lists them.</summary>
        public void Publish(string version, params string[] pathsAndContents)
        {
            // Game files go under Root/game and the manifest to Root/manifest.json, its paths
            // relative to the game folder.
            LauncherTest.WriteFiles(Path.Combine(Root, "game"), pathsAndContents);
            File.WriteAllText(Path.Combine(Root, "manifest.json"), LauncherTest.Manifest(version, pathsAndContents));
        }

        public List<string> GameRequests()
        {
            // Returns a snapshot taken under the lock, safe to enumerate while requests keep
            // coming.
            lock (Requests) return Requests.Where(r => r.StartsWith("/game/")).ToList();
        }

        public void Dispose() => _app.DisposeAsync().AsTask().Wait();
    }
}
