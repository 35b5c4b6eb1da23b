using UnityEngine;
using UnityEngine.Networking;
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using Debug = UnityEngine.Debug;

namespace HelbreathLauncher
{
    public class UpdaterClient : MonoBehaviour
    {
        /// <summary>
        /// Update host. Override via HJ_LAUNCHER_UPDATE_URL.
        /// </summary>
        public string UpdateBaseUrl = "https://dl.launcher-updates.example";
        public string LocalVersion { get; private set; } = "(none)";
        private string ManifestUrl => UpdateBaseUrl.TrimEnd('/') + "/manifest.json";

        /// <summary>
        /// Game install directory. Override via HJ_LAUNCHER_INSTALL_DIR.
        /// </summary>
        public string InstallDir
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("HJ_LAUNCHER_INSTALL_DIR");
                if (!string.IsNullOrEmpty(env)) return env;
                // Game files live under %LOCALAPPDATA%\HeldenianJourney\Game (a subfolder so
                // they don't mix with the launcher exe, its settings, or log).
                // User-writable, no elevation.
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(localAppData, "HeldenianJourney", "Game");
            }
        }

        public event Action<State, string> OnStatusChanged;
        /// <param name="fraction">0..1</param>
        /// <param name="bytesDone">bytes downloaded so far</param>
        /// <param name="bytesTotal">total bytes (0 if unknown)</param>
        /// <param name="speedMBps">current speed in MB/s</param>
        /// <param name="etaSeconds">estimated seconds remaining (0 if unknown)</param>
        /// <param name="fileDisplay">human-readable file description</param>
        public event Action<float, long, long, float, int, string> OnProgress;
        public State CurrentState { get; private set; }

        // Local manifest sidecar — what we have on disk.
        private string LocalManifestPath => Path.Combine(InstallDir, "manifest.json");
        // Download journal: files already verified by an interrupted run.
        private string JournalPath => Path.Combine(InstallDir, "manifest.progress");

        // Update state: the game is only launchable once UpToDate.
        public bool LaunchPending { get; private set; }
        private bool _installationUncertain;
        private State _beforeLaunch;
        private Manifest _pendingRemote;
        private string _pendingVersion;

        /// <summary>Marks a launch as in flight; returns false if launching is not allowed (prevents double-launch).</summary>
        public bool BeginLaunch(bool acceptUnverified)
        {
            // The current state is saved so LaunchFailed can restore it.
            if (LaunchPending || !CanLaunch(acceptUnverified)) return false;
            _beforeLaunch = CurrentState;
            LaunchPending = true;
            ReportStatus(State.Starting, "Starting the game...");
            return true;
        }

        /// <summary>Game start is taking longer than expected; the launch stays blocked.</summary>
        public void StartUnconfirmed()
        {
            if (LaunchPending) ReportStatus(State.StartUnconfirmed, "Game start is taking longer than expected. Please wait; a second launch is blocked.");
        }

        /// <summary>Only call when process.start definitely failed.</summary>
        public void LaunchFailed()
        {
            if (!LaunchPending) return;
            LaunchPending = false;
            // Restores UpToDate or CheckFailed, which makes the game launchable again.
            ReportStatus(_beforeLaunch, "");
        }

        public bool CanLaunch(bool acceptUnverified = false)
        {
            // CheckFailed allows a launch only when the caller accepts an unverified install. An
            // uncertain install blocks launching in every state.
            return !LaunchPending && !_installationUncertain
                && (CurrentState == State.UpToDate || (CurrentState == State.CheckFailed && acceptUnverified));
        }

        private void ReportStatus(State state, string message)
        {
            // Any entry into Updating marks the install as possibly half-written, and CanLaunch
            // refuses while this is set.
            if (state == State.Updating) _installationUncertain = true;
            // This check must run before CurrentState is overwritten below. The flag clears only
            // on a direct step from Updating to UpToDate, so an update that ends in Error keeps
            // launching blocked until a later update completes.
            if (state == State.UpToDate && _installationUncertain && CurrentState == State.Updating) _installationUncertain = false;
            CurrentState = state;
            OnStatusChanged?.Invoke(state, message);
        }

        void Awake()
        {
            string url = Environment.GetEnvironmentVariable("HJ_LAUNCHER_UPDATE_URL");
            if (!string.IsNullOrEmpty(url)) UpdateBaseUrl = url;
            LoadLocalVersion();
        }

        void LoadLocalVersion()
        {
            try
            {
                if (File.Exists(LocalManifestPath))
                {
                    string json = File.ReadAllText(LocalManifestPath);
                    var m = JsonUtility.FromJson<Manifest>(json);
                    // Any read or parse error leaves "(none)", which makes the next check offer an
                    // update.
                    if (m != null && !string.IsNullOrEmpty(m.version)) LocalVersion = m.version;
                }
            }
            catch { }
        }

        /// <summary>True only after CheckForUpdates found a different version.</summary>
        public bool HasPendingUpdate => _pendingRemote != null;
        /// <summary>The available version string, or null if none.</summary>
        public string AvailableVersion => _pendingVersion;

        /// <summary>
        /// User-initiated: check the update server for an updated version.
        /// Does NOT download — call DownloadUpdate() once an update is AVAILABLE.
        /// If the game is already UP TO DATE nothing is downloaded,
        /// so opening the launcher never pulls a download by itself.
        /// </summary>
        public void CheckForUpdatesAndDownload() { CheckForUpdates(); }
        public void CheckForUpdates()
        {
            // Blocks a second check or download coroutine from running alongside the first.
            if (LaunchPending || CurrentState == State.Checking || CurrentState == State.Updating) return;
            if (_installationUncertain)
            {
                // Reporting Error keeps CanLaunch false. The user has to call DownloadUpdate
                // again, which still works because _pendingRemote survives a failed update.
                ReportStatus(State.Error, "Installation incomplete — retry the update.");
                return;
            }
            // Cleared first so a failed check leaves HasPendingUpdate false instead of offering a
            // stale update.
            _pendingRemote = null;
            _pendingVersion = null;
            ReportStatus(State.Checking, "Contacting update server (15-second timeout)...");
            StartCoroutine(CheckCoroutine());
        }

        IEnumerator CheckCoroutine()
        {
            using (var req = UnityWebRequest.Get(ManifestUrl))
            {
                req.SetRequestHeader("User-Agent", "HelbreathLauncher");
                // The timeout is in seconds and matches the 15-second status message.
                req.timeout = 15;
                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    ReportStatus(State.CheckFailed, "Could not check for updates. Retry, or play the installed version anyway.");
                    yield break;
                }

                Manifest remote = null;
                try { remote = JsonUtility.FromJson<Manifest>(req.downloadHandler.text); }
                catch { }
                // One null entry or one blank path rejects the whole manifest, so later code can
                // rely on every path being set.
                if (remote == null || remote.files == null || remote.files.Count == 0 ||
                    remote.files.Exists(file => file == null || string.IsNullOrWhiteSpace(file.path)) ||
                    string.IsNullOrWhiteSpace(remote.version))
                {
                    ReportStatus(State.CheckFailed, "Could not read a valid update manifest. Retry, or play the installed version anyway.");
                    yield break;
                }

                string version = (remote.version ?? "").Trim();

                // This is ordinal inequality, not ordering: any different remote version, older or
                // newer, is offered. "(none)" means no readable local manifest.
                if (LocalVersion == "(none)" || string.Compare(LocalVersion, version, StringComparison.Ordinal) != 0)
                {
                    // Different version available — do NOT download yet, wait for the player.
                    _pendingRemote = remote;
                    _pendingVersion = version;
                    ReportStatus(State.UpdateAvailable, version);

                    // Headless QA: auto-accept the update.
                    if (Environment.GetEnvironmentVariable("HJ_LAUNCHER_AUTOUPDATE") == "1")
                        { DownloadUpdate(); }
                }
                else
                {
                    _pendingRemote = null;
                    ReportStatus(State.UpToDate, "");
                }
            }
        }

        /// <summary>
        /// Download the available update. Only run when HasPendingUpdate is true.
        /// </summary>
        public void DownloadUpdate()
        {
            if (LaunchPending || CurrentState == State.Checking || CurrentState == State.Updating)
                return;
            // Without a checked manifest there is nothing to install, so a check runs instead. The
            // download then needs another call once UpdateAvailable is reported.
            if (_pendingRemote == null)
            {
                CheckForUpdates();
                return;
            }
            // Updating is reported before the coroutine starts so the guard above and the
            // uncertain-install flag apply at once.
            ReportStatus(State.Updating, "Updating to v" + _pendingVersion);
            StartCoroutine(DownloadCoroutine());
        }

        IEnumerator DownloadCoroutine()
        {
            ReportStatus(State.Updating, "Updating to v" + _pendingVersion);

            var remote = _pendingRemote;
            var version = _pendingVersion;

            // Proceed with the download.
            yield return DownloadFromManifest(remote, version);

            // Only clear the pending update on success (DownloadFromManifest sets Error on failure).
            if (CurrentState == State.UpToDate)
                _pendingRemote = null;
        }

        IEnumerator DownloadFromManifest(Manifest remote, string version)
        {
            Directory.CreateDirectory(InstallDir);

            // If the manifest points to a single zip (packaged distribution), download
            // it and clean-extract it into the install directory.
            if (remote.files != null && remote.files.Count == 1 && remote.files[0].path != null &&
                remote.files[0].path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                yield return InstallZip(remote, version);
                yield break;
            }

            // Per-file delta update: verify local files by SHA256, download only what
            // differs.
            yield return InstallDelta(remote, version);
        }

        /// <summary>
        /// Zip-package update. The archive is downloaded and verified, the install
        /// directory is swept clean, and the archive is extracted into it.
        /// </summary>
        IEnumerator InstallZip(Manifest remote, string version)
        {
            var f = remote.files[0];
            string url = ResolveUrl(f.url, f.path);
            if (string.IsNullOrEmpty(url))
            {
                ReportStatus(State.Error, "Manifest has no downloadable zip");
                yield break;
            }

            long total = f.size > 0 ? f.size : 1;
            var zipPath = Path.Combine(InstallDir, "_pending.zip");
            yield return DownloadFile(url, zipPath, total, f.path);

            // DownloadFile deletes the file after a failed request, so its absence means failure.
            // The size and sha checks below cover anything left behind.
            if (!File.Exists(zipPath))
            {
                ReportStatus(State.Error, "Download failed");
                yield break;
            }
            // Verify the archive (size, then SHA256) before the install dir is touched.
            long actualLen = new FileInfo(zipPath).Length;
            // Size 0 means unknown and skips this check. The sha check still applies when a sha is
            // given.
            if (f.size > 0 && actualLen != f.size)
            {
                try { File.Delete(zipPath); } catch { }
                ReportStatus(State.Error, $"Update failed on {f.path}: size {actualLen} != {f.size}. Press Update to retry.");
                yield break;
            }
            if (!string.IsNullOrEmpty(f.sha256))
            {
                var hashTask = System.Threading.Tasks.Task.Run(() => Sha256OfFile(zipPath));
                while (!hashTask.IsCompleted) { yield return null; }
                // A faulted hash yields null, which never equals the non-empty sha, so a read
                // error fails verification.
                if (!string.Equals(hashTask.IsFaulted ? null : hashTask.Result, f.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(zipPath); } catch { }
                    ReportStatus(State.Error, $"Update failed on {f.path}: the download did not verify (sha256). Press Update to retry.");
                    yield break;
                }
            }
            // The install dir is a launcher-owned location, so we sweep it clean
            // first — this removes leftover files from a previous game version
            // that the archive alone would never overwrite or remove.
            OnProgress?.Invoke(1f, total, total, 0f, 0, "Preparing clean install...");
            try
            {
                // The sweep also removes manifest.json and manifest.progress. If extraction then
                // fails, no local manifest remains and _installationUncertain stays set, so the
                // game cannot launch until an update succeeds.
                foreach (var leftover in Directory.GetFiles(InstallDir))
                {
                    // This name must match zipPath above, or the verified archive would be deleted
                    // before extraction.
                    if (Path.GetFileName(leftover) == "_pending.zip") continue;
                    try { File.Delete(leftover); } catch { }
                }
                foreach (var leftDir in Directory.GetDirectories(InstallDir))
                {
                    try { Directory.Delete(leftDir, true); } catch { }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[UpdaterClient] clean-install sweep: " + e.Message);
            }

            OnProgress?.Invoke(1f, total, total, 0f, 0, "Extracting...");
            try
            {
                // Overwrite is on so entries replace any file the sweep could not delete.
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, InstallDir, true);
                File.Delete(zipPath);
            }
            catch (Exception e)
            {
                ReportStatus(State.Error, "Extract failed: " + e.Message);
                yield break;
            }

            // Zip path: no per-file entries are tracked.
            var m = new Manifest { version = version, files = new List<ManifestFile>() };
            // Writing the manifest is the commit point, reached only after extraction succeeded.
            // Its file list is empty, so the next delta update finds no recorded shas and hashes
            // every existing file.
            File.WriteAllText(LocalManifestPath, JsonUtility.ToJson(m));
            LocalVersion = version;
            ReportStatus(State.UpToDate, "");
        }

        /// <summary>
        /// Incremental per-file update. The manifest lists every shipped file with its
        /// SHA256; we hash local files and fetch only the ones that differ. Downloads
        /// resume across restarts and integrity-check (size + SHA256) before the swap.
        /// </summary>
        IEnumerator InstallDelta(Manifest remote, string version)
        {
            // ---- Reconcile local state ----------------------------------------------
            // Files the launcher already verified last run, and files an interrupted run
            // recorded in its journal. A file in EITHER set whose sha matches the
            // manifest is never re-hashed or re-downloaded.
            var verifiedShas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(LocalManifestPath))
                {
                    var lm = JsonUtility.FromJson<Manifest>(File.ReadAllText(LocalManifestPath));
                    if (lm?.files != null)
                    {
                        foreach (var lf in lm.files)
                        {
                            // A recorded path with no sha is stored as "". It still counts as
                            // recorded, so planning sends it straight to download rather than
                            // hashing it, unless the manifest sha is empty too.
                            if (!string.IsNullOrEmpty(lf.path)) verifiedShas[lf.path] = lf.sha256 ?? "";
                        }
                    }
                }
            }
            catch { }
            try
            {
                if (File.Exists(JournalPath))
                {
                    foreach (var line in File.ReadAllLines(JournalPath))
                    {
                        int t = line.IndexOf('\t');
                        // Lines have the form "path<TAB>sha256". t > 0 requires a non-empty path
                        // and t < Length - 1 a non-empty sha. Journal entries are read after the
                        // manifest, so they override it for the same path.
                        if (t > 0 && t < line.Length - 1) verifiedShas[line.Substring(0, t)] = line.Substring(t + 1);
                    }
                }
            }
            catch { }

            // ---- Phase 1: plan — hash on a WORKER THREAD, with REAL progress --------
            // Files with no trustworthy verification source are hashed off-thread, with
            // byte progress driving the bar. Files missing on disk or known to differ
            // need no hash.
            ReportStatus(State.Updating, "Verifying installed files...");
            // The root is captured once so the worker thread and every phase use the same one,
            // even if the environment variable changes meanwhile.
            string installDir = InstallDir;
            foreach (var f in remote.files)
            {
                // Every path is checked before anything is deleted or downloaded, so one bad entry
                // aborts the update with the install untouched.
                if (!string.IsNullOrEmpty(f.path) && PathInside(installDir, f.path) == null)
                {
                    ReportStatus(State.Error, "Manifest lists an invalid file path: " + f.path);
                    yield break;
                }
            }
            var definite = new List<ManifestFile>();
            var suspect = new List<ManifestFile>();   // have the file, no journal/manifest sha
            long hashTotal = 0;
            foreach (var f in remote.files)
            {
                if (string.IsNullOrEmpty(f.path)) continue;
                var dest = PathInside(installDir, f.path);
                // A recorded sha equal to the manifest's is trusted without re-hashing, as long as
                // the file exists.
                if (verifiedShas.TryGetValue(f.path, out var lsha)
                    && string.Equals(lsha, f.sha256, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(dest)) continue;
                if (!File.Exists(dest)) { definite.Add(f); continue; }
                // The file is recorded with a different sha, so it is known to differ and is
                // downloaded without hashing.
                if (verifiedShas.ContainsKey(f.path)) { definite.Add(f); continue; }
                // The file is on disk but was never recorded, so only a hash can tell whether it
                // matches.
                suspect.Add(f);
                try { hashTotal += new FileInfo(dest).Length; } catch { }
            }

            // This one-element array holds the counter that the worker adds to with Interlocked
            // and the main thread reads for progress.
            long[] hashed = { 0 };
            var planTask = System.Threading.Tasks.Task.Run(() =>
            {
                var toDl = new List<ManifestFile>(definite);
                long size = 0;
                // Entries with size 0 (unknown) add nothing, so the total and ETA undercount them.
                foreach (var f in definite) size += f.size > 0 ? f.size : 0;
                foreach (var f in suspect)
                {
                    var dest = PathInside(installDir, f.path);
                    bool match = false;
                    // A file that cannot be opened or hashed counts as a mismatch and is
                    // downloaded.
                    try { match = string.Equals(Sha256OfFile(dest, b => System.Threading.Interlocked.Add(ref hashed[0], b)), f.sha256, StringComparison.OrdinalIgnoreCase); } catch { }
                    if (!match) { toDl.Add(f); size += f.size > 0 ? f.size : 0; }
                }
                return (toDl, size);
            });
            while (!planTask.IsCompleted)
            {
                if (hashTotal > 0)
                {
                    // A file that grew after it was sized could push the ratio past 1, so it is
                    // clamped.
                    float hf = Mathf.Clamp01((float)hashed[0] / hashTotal);
                    OnProgress?.Invoke(hf, hashed[0], hashTotal, 0f, 0, "");
                }
                yield return null;
            }
            if (planTask.IsFaulted)
            {
                ReportStatus(State.Error, "Verify failed: " + planTask.Exception?.GetBaseException().Message);
                yield break;
            }
            var toGet = planTask.Result.toDl;
            long total = planTask.Result.size;

            // ---- Stale-file cleanup: anything on disk NOT in the manifest -----------
            var manifestPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in remote.files) if (f.path != null) manifestPaths.Add(f.path);
            // Only paths recorded in the old manifest or journal are candidates, so files the
            // launcher never recorded are left alone. Matching is case-insensitive. After a zip
            // install nothing is recorded, so nothing is deleted here.
            foreach (var p in verifiedShas.Keys)
            {
                if (!manifestPaths.Contains(p))
                {
                    string stale = PathInside(installDir, p);
                    // Recorded paths that resolve outside the install dir are skipped, not
                    // deleted.
                    if (stale == null) continue;
                    try { File.Delete(stale); } catch { }
                }
            }

            Debug.Log($"[UpdaterClient] delta: {toGet.Count} file(s), {total / 1024 / 1024} MB to download (of {remote.files.Count} total)");

            // ---- Phase 2: download each file incrementally + verified --------------
            long completed = 0L;          // bytes of fully-finished files
            // Only bytes received in this session feed the speed, so resumed bytes don't inflate
            // it. Example: 80 MB already in .part and 10 MB received in 5 s gives 2 MB/s, not 18.
            long sessionBytes = 0L;       // bytes transferred by finished requests THIS session
            float t0 = Time.realtimeSinceStartup;

            for (int i = 0; i < toGet.Count; i++)
            {
                var f = toGet[i];
                string url = ResolveDeltaUrl(remote, f);
                string dest = PathInside(installDir, f.path);
                try { Directory.CreateDirectory(Path.GetDirectoryName(dest)); } catch { }
                string part = dest + ".part";

                // Resume from .part if it exists and is smaller than the final size.
                // Up to two attempts: a server that ignores Range restarts cleanly once.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                long have = 0;
                try { if (File.Exists(part)) have = new FileInfo(part).Length; } catch { }
                // A .part larger than the expected size cannot be a prefix of this file.
                if (f.size > 0 && have > f.size)
                {
                    // A stale .part from a different-size version — drop it and fetch fresh.
                    try { File.Delete(part); } catch { }
                    have = 0;
                }
                // A complete .part from an earlier run skips the request but still goes through
                // the size and sha checks below.
                if (f.size > 0 && have == f.size) break;   // already fully downloaded in a prior run
                // With no size in the manifest a partial file cannot be judged, so resume is not
                // attempted.
                if (f.size <= 0 && have > 0) { try { File.Delete(part); } catch { } have = 0; }

                bool restart = false;
                using (var req = UnityWebRequest.Get(url))
                {
                    // With removeFileOnAbort false, a broken transfer keeps its bytes in .part for
                    // resume. The handler appends only when resuming and otherwise starts a fresh
                    // file.
                    var dh = new DownloadHandlerFile(part, append: have > 0) { removeFileOnAbort = false };
                    req.downloadHandler = dh;
                    req.SetRequestHeader("User-Agent", "HelbreathLauncher");
                    if (have > 0) req.SetRequestHeader("Range", "bytes=" + have + "-");

                    var op = req.SendWebRequest();
                    while (!op.isDone)
                    {
                        // Progress counts finished files, the resumed prefix and the current
                        // request.
                        long downDone = completed + have + (long)req.downloadedBytes;
                        long sessionDone = sessionBytes + (long)req.downloadedBytes;
                        float elapsed = Time.realtimeSinceStartup - t0;
                        float mbps = elapsed > 0.1f ? sessionDone / 1024f / 1024f / elapsed : 0f;
                        // Example: 100 MB left at 2 MB/s gives 50 s. Below 0.01 MB/s the ETA is
                        // reported as 0, meaning unknown.
                        int eta = mbps > 0.01f ? Mathf.RoundToInt((total - downDone) / 1024f / 1024f / mbps) : 0;
                        float frac = total > 0 ? (float)downDone / total : 0f;
                        OnProgress?.Invoke(frac, downDone, total, mbps, eta, $"({i + 1}/{toGet.Count}) {f.path}");
                        yield return null;
                    }
                    sessionBytes += (long)req.downloadedBytes;

                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        ReportStatus(State.Error, $"Update failed on {f.path}: {req.error}. Press Update to resume.");
                        yield break;
                    }
                    // Partial-content restart: server ignored Range (append data we don't want).
                    if (have > 0 && req.responseCode != 206) restart = true;
                }
                // restart means a Range request came back without 206, so the whole body was
                // appended after the partial bytes. The .part is deleted and the second attempt
                // runs with have = 0, so it sends no Range and cannot restart again.
                if (!restart) break;
                try { File.Delete(part); } catch { }
                }
                // Size check guards against cheap incomplete-transfer cases; the
                // full SHA check below is the authority.
                long actualLen = -1;
                try { actualLen = new FileInfo(part).Length; } catch { }
                if (f.size > 0 && actualLen != f.size)
                {
                    try { File.Delete(part); } catch { }
                    ReportStatus(State.Error, $"Update failed on {f.path}: size {actualLen} != {f.size}. Press Update to retry.");
                    yield break;
                }

                // Integrity check of the complete downloaded file.
                if (!string.IsNullOrEmpty(f.sha256))
                {
                    ReportStatus(State.Updating, "Verifying " + f.path + "...");
                    // Hash on a background thread so the UI (and its motion) stays alive.
                    var hashTask = System.Threading.Tasks.Task.Run(() => Sha256OfFile(part));
                    while (!hashTask.IsCompleted) { yield return null; }
                    string actual = hashTask.IsFaulted ? null : hashTask.Result;
                    if (!string.Equals(actual, f.sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(part); } catch { }
                        ReportStatus(State.Error, $"Update failed on {f.path}: the download did not verify (sha256). Press Update to retry.");
                        yield break;
                    }
                    ReportStatus(State.Updating, "Downloading...");
                }

                try
                {
                    // File.Move does not overwrite, so the old file is removed first. A crash
                    // between the two leaves dest missing, and the next run sees it as absent and
                    // downloads it again.
                    if (File.Exists(dest)) { File.Delete(dest); }
                    // The journal entry is written only after the move. A crash before it leaves
                    // the file with no record, so the next run hashes it instead of trusting it.
                    File.Move(part, dest);
                    // Mark this file verified so a restart never re-hashes/re-downloads it.
                    File.AppendAllText(JournalPath, f.path + "\t" + f.sha256 + "\n");
                }
                catch (Exception e)
                {
                    ReportStatus(State.Error, $"Update failed on {f.path}: {e.Message}");
                    yield break;
                }

                completed += f.size > 0 ? f.size : 0;
            }

            // ---- Phase 3: commit ----------------------------------------------------
            remote.version = version;
            // The full remote list with its shas is written here, and the next run trusts it
            // instead of hashing. The journal is deleted only after this write; if that delete
            // fails, its entries match the new manifest anyway.
            File.WriteAllText(LocalManifestPath, JsonUtility.ToJson(remote));
            try { if (File.Exists(JournalPath)) File.Delete(JournalPath); } catch { }
            LocalVersion = version;
            ReportStatus(State.UpToDate, "");
        }

        /// <summary>
        /// Returns the full path only when relPath resolves inside baseDir, and null otherwise or
        /// when resolving throws. The prefix ends with a separator so a sibling folder doesn't
        /// pass: with root C:\A\Game, "../Game2/x" gives C:\A\Game2\x, which does not start with
        /// "C:\A\Game\". A rooted relPath replaces the root in Path.Combine and is rejected the
        /// same way. An empty relPath resolves to the root itself and is also rejected.
        /// </summary>
        private static string PathInside(string baseDir, string relPath)
        {
            try
            {
                string root = Path.GetFullPath(baseDir);
                string full = Path.GetFullPath(Path.Combine(root, relPath.Replace('/', Path.DirectorySeparatorChar)));
                string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch { return null; }
        }

        string ResolveDeltaUrl(Manifest remote, ManifestFile f)
        {
            // Absolute per-file url > manifest baseUrl + path > UpdateBaseUrl + /game/ + path

            // 1) Absolute per-file url override
            if (!string.IsNullOrEmpty(f.url))
            {
                // Only http or https values count as absolute. Any other url is ignored and the
                // path is appended to the base instead.
                if (f.url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    f.url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return f.url;
            }

            // 2) Base URL from manifest (or fallback to configured UpdateBaseUrl + /game)
            string baseUrl = !string.IsNullOrEmpty(remote.baseUrl)
                ? remote.baseUrl
                : (UpdateBaseUrl.TrimEnd('/') + "/game");

            // Encode each path segment individually (preserving slashes)
            var segments = f.path.Split('/');
            for (int s = 0; s < segments.Length; s++)
            {
                // Segments are escaped one by one so '/' stays a separator: "data/my file.pak"
                // becomes "data/my%20file.pak".
                segments[s] = Uri.EscapeDataString(segments[s]);
            }

            return baseUrl.TrimEnd('/') + "/" + string.Join("/", segments);
        }

        string ResolveUrl(string url, string path)
        {
            if (!string.IsNullOrEmpty(url))
            {
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return url;
            }

            // A null result makes InstallZip fail with "Manifest has no downloadable zip".
            if (string.IsNullOrEmpty(path))
                return null;

            // Strip leading slash to avoid double slash
            string trimmedPath = path.TrimStart('/');
            // Unlike delta files, the zip path is appended to UpdateBaseUrl itself, without
            // "/game" and without escaping.
            return UpdateBaseUrl.TrimEnd('/') + "/" + trimmedPath;
        }

        IEnumerator DownloadFile(string url, string destPath, long totalBytes, string displayName)
        {
            float t0 = Time.realtimeSinceStartup;

            using (var req = UnityWebRequest.Get(url))
            {
                // There is no resume for the zip: an aborted request removes the partial file.
                var dh = new DownloadHandlerFile(destPath, false) { removeFileOnAbort = true };
                req.downloadHandler = dh;
                req.SetRequestHeader("User-Agent", "HelbreathLauncher");
                var op = req.SendWebRequest();
                while (!op.isDone)
                {
                    long done = (long)req.downloadedBytes;
                    float elapsed = Time.realtimeSinceStartup - t0;
                    float mbps = elapsed > 0.1f ? done / 1024f / 1024f / elapsed : 0f;
                    int eta = mbps > 0.01f ? Mathf.RoundToInt((totalBytes - done) / 1024f / 1024f / mbps) : 0;
                    float frac = totalBytes > 0 ? (float)done / totalBytes : 0f;
                    OnProgress?.Invoke(frac, done, totalBytes, mbps, eta, displayName);
                    yield return null;
                }
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("[UpdaterClient] Download failed: " + req.error);
                    // An error response's body or a partial file is no download.
                    try { dh.Dispose(); File.Delete(destPath); } catch { }
                }
            }
        }

        public enum State
        {
            Idle,
            Checking,
            UpdateAvailable,  // a different version is on the server, waiting for the player
            Updating,
            UpToDate,
            Error,
            CheckFailed,
            Starting,
            StartUnconfirmed
        }

        [Serializable]
        class Manifest
        {
            public string version;
            public string baseUrl;        // optional: base URL for file downloads
            public List<ManifestFile> files;
        }

        [Serializable]
        class ManifestFile
        {
            public string path;
            public string sha256;
            public string url;            // optional: per-file absolute or relative URL
            // Optional; when present it is used for progress and the size check.
            public long size;
        }

        /// <summary>
        /// SHA256 a file with byte-level progress. Streams in 1 MB chunks to bound
        /// memory; the callback fires with the bytes just read so callers can drive
        /// a progress bar.
        /// </summary>
        public static string Sha256OfFile(string path)
        {
            return Sha256OfFile(path, null);
        }

        public static string Sha256OfFile(string path, Action<long> onBytes)
        {
            using (var h = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                // A 1 MB buffer keeps memory at one chunk whatever the file size.
                var buf = new byte[1048576];
                int r;
                while ((r = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    h.TransformBlock(buf, 0, r, null, 0);
                    onBytes?.Invoke(r);
                }
                h.TransformFinalBlock(new byte[0], 0, 0);
                var sb = new StringBuilder(64);
                // Produces 64 lowercase hex characters; callers compare case-insensitively.
                foreach (byte b in h.Hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
