/*
 * Drives the launcher's update and launch flow against a local UpdateHost that serves a manifest
 * and game files from a folder under Temp. A test seeds an installed copy with Installed or
 * WriteFiles and publishes a version on the host. It then calls Start, clicks UPDATE, RETRY, PLAY
 * or PLAY ANYWAY, and runs frames until the UpdaterClient reaches the expected State. Assertions
 * read the header and status text, the host's logged requests showing which files were fetched,
 * and the install folder's contents. The host is made only on first use and is disposed after the
 * base fixture.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using HelbreathLauncher;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using State = HelbreathLauncher.UpdaterClient.State;

namespace Launcher.Tests
{
    public class UpdateTests : LauncherTest
    {
        private UpdateHost _host;

        /// <summary>
        /// This is created on first access, so tests that never touch Host don't start one, and
        /// repeated uses share one instance.
        /// </summary>
        private UpdateHost Host => _host ?? (_host = new UpdateHost(Path.Combine(Temp, "host")));

        public override void Dispose()
        {
            base.Dispose();
            _host?.Dispose();
        }

        private void Installed(string manifest, params string[] pathsAndContents)
        {
            // pathsAndContents alternates path and content. manifest.json is written after these
            // files, so the given manifest text ends up in it.
            WriteFiles(Directory.CreateDirectory(InstallDir).FullName, pathsAndContents);
            File.WriteAllText(Path.Combine(InstallDir, "manifest.json"), manifest);
        }

        private void Update(State outcome)
        {
            Click("UPDATE");
            RunUntilState(outcome);
        }

        private string Game(string path) => File.ReadAllText(Path.Combine(InstallDir, path));

        [Fact]
        public void CheckGivesReadyUpdateAvailableOrCouldNotCheck()
        {
            // Nothing listens at the default address here.
            Start();
            Assert.Equal("COULD NOT CHECK", TextOf("Header"));
            Assert.Equal(new Rect(265, 218, 260, 96), CanvasRect(Buttons("RETRY").Single().transform));
            Assert.Equal(new Rect(545, 218, 260, 96), CanvasRect(Buttons("PLAY ANYWAY").Single().transform));

            // A file entry whose path is a single space makes the manifest unusable, and this ends
            // with the same RETRY and PLAY ANYWAY choices as an unreachable host.
            File.WriteAllText(Path.Combine(Host.Root, "manifest.json"), "{\"version\":\"2\",\"files\":[{\"path\":\" \"}]}");
            Start();
            Assert.Equal("Status   Could not read a valid update manifest. Retry, or play the installed version anyway.", TextOf("StatusLine"));
            Assert.Single(Buttons("RETRY"));
            Assert.Single(Buttons("PLAY ANYWAY"));

            Host.Publish("2", "a.txt", "A");
            Installed(Manifest("1"));
            Click("RETRY");
            RunUntilState(State.UpdateAvailable);
            Assert.Equal("UPDATE AVAILABLE", TextOf("Header"));
            // The first five buttons are the tabs, so Skip(5) leaves only the pane's action
            // buttons.
            Assert.Equal(new[] { "UPDATE" }, Player.Buttons().Skip(5).Select(b => b.GetComponentInChildren<Text>().text));

            Installed(Manifest("2"));
            Start();
            // When the installed version equals the published one, the pane offers PLAY alone.
            Assert.Equal("READY TO PLAY", TextOf("Header"));
            Assert.Equal(new[] { "PLAY" }, Player.Buttons().Skip(5).Select(b => b.GetComponentInChildren<Text>().text));
            Assert.Equal("Version  2", TextOf("VersionLine"));
        }

        [Fact]
        public void DeltaFetchesOnlyWhatDiffersTrustsTheJournalAndRemovesStaleFiles()
        {
            // The installed manifest is version 1. On disk, j.txt already holds the new text,
            // while loose.txt and odd.txt are present without being listed.
            Installed(Manifest("1", "a.txt", "old a", "keep.txt", "same", "j.txt", "old j", "stale.txt", "stale"),
                "a.txt", "old a", "keep.txt", "same", "j.txt", "new j", "stale.txt", "stale", "loose.txt", "loose", "odd.txt", "mine");
            // An interrupted run had already fetched and verified j.txt.
            File.WriteAllText(Path.Combine(InstallDir, "manifest.progress"), "j.txt\t" + Sha("new j") + "\n");
            Host.Publish("2", "a.txt", "new a", "keep.txt", "same", "j.txt", "new j", "loose.txt", "loose", "odd.txt", "theirs", "sub/new.txt", "n");
            Start();
            Update(State.UpToDate);

            // Only a.txt (changed), odd.txt (local content differs) and sub/new.txt (new) are
            // requested. keep.txt, j.txt and loose.txt already hold the published content, even
            // though loose.txt was never listed.
            Assert.Equal(new[] { "/game/a.txt", "/game/odd.txt", "/game/sub/new.txt" }, Host.GameRequests().OrderBy(r => r));
            Assert.Equal(new[] { "new a", "same", "new j", "loose", "theirs", "n" },
                new[] { "a.txt", "keep.txt", "j.txt", "loose.txt", "odd.txt", "sub/new.txt" }.Select(Game));
            // stale.txt is in the old manifest but not the new one, so it is deleted, and the
            // progress journal is gone after success.
            Assert.False(File.Exists(Path.Combine(InstallDir, "stale.txt")));
            Assert.False(File.Exists(Path.Combine(InstallDir, "manifest.progress")));
            Assert.Equal("Version  2", TextOf("VersionLine"));
            Assert.Equal("READY TO PLAY", TextOf("Header"));
        }

        [Fact]
        public void DeltaResumesAPartWithRangeAndRestartsWhenTheHostIgnoresRange()
        {
            string big = new string('x', 600) + new string('y', 400);
            Host.Publish("2", "big.bin", big);
            WriteFiles(InstallDir, "big.bin.part", big.Substring(0, 600));
            Start();
            Update(State.UpToDate);
            // The .part holding the first 600 bytes makes the client ask for bytes=600- and append
            // the rest.
            Assert.Equal(new[] { "/game/big.bin bytes=600-" }, Host.GameRequests());
            Assert.Equal(big, Game("big.bin"));

            Host.IgnoreRange = true;
            Host.Requests.Clear();
            Host.Publish("3", "big.bin", big, "other.bin", big);
            WriteFiles(InstallDir, "other.bin.part", big.Substring(0, 600));
            Start();
            Update(State.UpToDate);
            // When the host ignores Range, the client makes a second, plain request and still ends
            // with the full content; big.bin is already current and is not requested.
            Assert.Equal(new[] { "/game/other.bin bytes=600-", "/game/other.bin" }, Host.GameRequests());
            Assert.Equal(big, Game("other.bin"));
        }

        [Fact]
        public void BadDownloadsAndPathsOutsideTheInstallFailAndUpdateRetries()
        {
            Host.Publish("2", "f.txt", "hello");
            // The manifest claims 9 bytes for a 5-byte file, so the size check fails and the
            // partial download is removed.
            File.WriteAllText(Path.Combine(Host.Root, "manifest.json"), Manifest("2", "f.txt", "hello").Replace("\"size\":5", "\"size\":9"));
            Start();
            Update(State.Error);
            Assert.StartsWith("Status   Update failed on f.txt: size 5 != 9.", TextOf("StatusLine"));
            Assert.Equal("UPDATE FAILED", TextOf("Header"));
            Assert.False(File.Exists(Path.Combine(InstallDir, "f.txt.part")));

            // Now the size matches, but the hash is of HELLO while the host serves hello.
            File.WriteAllText(Path.Combine(Host.Root, "manifest.json"), Manifest("2", "f.txt", "HELLO"));
            Start();
            Update(State.Error);
            Assert.Contains("did not verify (sha256)", TextOf("StatusLine"));
            Assert.False(File.Exists(Path.Combine(InstallDir, "f.txt.part")));

            // The host's copy is mended: UPDATE tries again.
            WriteFiles(Path.Combine(Host.Root, "game"), "f.txt", "HELLO");
            // No new Start is needed, because the failed state still offers UPDATE.
            Update(State.UpToDate);
            Assert.Equal("HELLO", Game("f.txt"));

            Host.Requests.Clear();
            // The path climbs out of the install folder, so it is rejected before any game file is
            // requested, and UPDATE stays available.
            Host.Publish("3", "../evil.txt", "x");
            Start();
            Update(State.Error);
            Assert.Equal("Status   Manifest lists an invalid file path: ../evil.txt", TextOf("StatusLine"));
            Assert.Empty(Host.GameRequests());
            Assert.Single(Buttons("UPDATE"));
        }

        [Fact]
        public void ZipUpdateSweepsTheInstallFolderAndExtracts()
        {
            Installed(Manifest("1"), "leftover.txt", "old", "old/deep.txt", "old");
            string zip = Path.Combine(Host.Root, "game.zip");
            void PublishZip(string fields) =>
                File.WriteAllText(Path.Combine(Host.Root, "manifest.json"), "{\"version\":\"2\",\"files\":[{\"path\":\"game.zip\"" + fields + "}]}");
            // The host answers 404 for a zip it doesn't have: the installed game stays.
            PublishZip("");
            Start();
            Update(State.Error);
            Assert.Equal("Status   Download failed", TextOf("StatusLine"));
            Assert.Equal("old", Game("old/deep.txt"));

            string content = Path.Combine(Temp, "zip");
            WriteFiles(content, "Heldenian Journey.exe", "game", "data/x.txt", "x");
            ZipFile.CreateFromDirectory(content, zip);
            // A zip that doesn't match the manifest's size or SHA256 is not installed either.
            PublishZip(",\"size\":1");
            Start();
            Update(State.Error);
            // The message shows the zip's real length against the manifest's claimed 1.
            Assert.StartsWith("Status   Update failed on game.zip: size " + new FileInfo(zip).Length + " != 1.", TextOf("StatusLine"));
            PublishZip(",\"sha256\":\"" + Sha("other") + "\"");
            Start();
            Update(State.Error);
            Assert.Contains("did not verify (sha256)", TextOf("StatusLine"));
            Assert.Equal("old", Game("old/deep.txt"));
            // A rejected zip leaves no _pending.zip behind.
            Assert.False(File.Exists(Path.Combine(InstallDir, "_pending.zip")));

            PublishZip(",\"sha256\":\"" + Sha(File.ReadAllBytes(zip)) + "\"");
            Start();
            Update(State.UpToDate);

            // After extraction only the zip's files and the new manifest.json remain, so
            // leftover.txt and old/deep.txt were swept.
            Assert.Equal(new[] { "Heldenian Journey.exe", "data/x.txt", "manifest.json" }.Select(p => Path.Combine(InstallDir, p)).OrderBy(p => p),
                Directory.GetFiles(InstallDir, "*", SearchOption.AllDirectories).OrderBy(p => p));
            Assert.Equal("x", Game("data/x.txt"));
            Assert.Equal("Version  2", TextOf("VersionLine"));
        }

        [Fact]
        public void ProgressShowsBarPercentSizesSpeedTimeLeftAndFile()
        {
            // The files are 3 << 20 = 3145728 and 1 << 20 bytes, and the host delay keeps the
            // download slow enough to sample mid-way.
            Host.Publish("2", "first.bin", new string('a', 3 << 20), "second.bin", new string('b', 1 << 20));
            Host.DelayMs = 400;
            Start();
            float fraction = 0;
            long done = 0;
            float speed = 0;
            string file = null;
            Updater.OnProgress += (f, d, t, mbps, eta, name) => { fraction = f; done = d; speed = mbps; file = name; };
            Click("UPDATE");
            RunUntil(() => file == "(2/2) second.bin");
            // When second.bin starts, exactly the first file's 3 MiB of 4 MiB is done, so 75% and
            // a fill of 0.75 × 534.
            Assert.Equal(3 << 20, done);

            Assert.Equal("75%", TextOf("Percent"));
            Assert.Equal(0.75f * 534, Find("Fill").GetComponent<RectTransform>().sizeDelta.x, 3);
            // MB counts 2^20 bytes, so 3145728 shows as 3.0, and time left is either whole seconds
            // or "--".
            Match detail = Regex.Match(TextOf("Detail"), @"^3\.0 MB / 4\.0 MB     ·     (\d+\.\d) MB/s     ·     ~(--|\d+s) remaining$");
            Assert.True(detail.Success, TextOf("Detail"));
            // The shown speed is the last mbps reported through OnProgress, with one decimal.
            Assert.Equal(speed.ToString("F1"), detail.Groups[1].Value);
            Assert.Equal("Downloading: (2/2) second.bin", TextOf("File"));
            RunUntilState(State.UpToDate);
        }

        [Fact]
        public void AutoUpdateInstallsWithoutAClick()
        {
            // With this variable set, the update runs to UpToDate with no UPDATE click.
            Environment.SetEnvironmentVariable("HJ_LAUNCHER_AUTOUPDATE", "1");
            Host.Publish("2", "a.txt", "A");
            Start();
            RunUntilState(State.UpToDate);
            Assert.Equal("A", Game("a.txt"));
        }

        private void InstallGame(string script)
        {
            string exe = Path.Combine(InstallDir, "Heldenian Journey.exe");
            WriteFiles(InstallDir, "Heldenian Journey.exe", "#!/bin/sh\n" + script + "\n");
            // The game executable is a shell script marked user-executable, so launching it runs
            // the script.
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        [Fact]
        public void PlayReportsMissingFilesAndAnEarlyExitAndBlocksASecondLaunch()
        {
            Host.Publish("2", "a.txt", "A");
            Installed(Manifest("2"));
            Start();
            // The PLAY tab comes first, the PLAY button second.
            Click("PLAY", 1);
            // No executable is installed yet, so PLAY reports missing files and the PLAY tab and
            // button come back.
            RunUntil(() => TextOf("StatusLine") == "Status   Game files not found — try update first.");
            Assert.Equal(2, Buttons("PLAY").Count);

            InstallGame("sleep 1");
            Click("PLAY", 1);
            Assert.Equal("STARTING...", TextOf("Header"));
            // While starting, only the five tabs remain, and BeginLaunch refuses a second launch
            // by returning false.
            Assert.Equal(5, Player.Buttons().Count);
            Assert.False(Updater.BeginLaunch(true));
            RunUntil(() => Buttons("PLAY").Count == 2);
            // The script exits after about a second without a window, which is reported as an
            // early exit, and the header returns to READY TO PLAY.
            Assert.Equal("Status   The game closed before its window appeared. Check the installed files, then try again.", TextOf("StatusLine"));
            Assert.Equal("READY TO PLAY", TextOf("Header"));
        }

        [Fact]
        public void PlayAnywayStartsTheInstalledCopyAfterAFailedCheck()
        {
            InstallGame("touch started");
            Start();
            Click("PLAY ANYWAY");
            RunUntil(() => Buttons("PLAY ANYWAY").Count == 1);
            // The script's relative "touch started" lands in InstallDir, so the game runs there,
            // and the header still reads COULD NOT CHECK afterwards.
            Assert.True(File.Exists(Path.Combine(InstallDir, "started")));
            Assert.Equal("COULD NOT CHECK", TextOf("Header"));
        }
    }
}
