/*
 * Builds the launcher's whole window in code when the component starts, and drives it from an
 * UpdaterClient's status and progress events. Start loads fonts and settings and creates the
 * updater and a preview AudioSource. It then calls the Build methods, which place every element by
 * absolute top-left coordinates through MakeRect, MakeLine, MakeText and SetTopLeftRect and keep
 * references in fields. OnUpdaterStatusChanged shows or hides the PLAY and UPDATE buttons and the
 * progress area and rewrites the header, status and status-bar text for each state, while
 * OnUpdaterProgress fills the bar. The five tab panes are full-canvas roots toggled by ShowTab,
 * and settings rows and the music playlist write straight back to LauncherSettings and save. PLAY
 * runs LaunchGame, which starts the game process off the main thread and polls it each frame until
 * its window appears, it exits or its state can't be read, flagging the start as unconfirmed after
 * 30 seconds.
 */
using System.Collections;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace HelbreathLauncher
{
    /// <summary>
    /// Launcher UI built in code. Layout is absolute-positioned inside
    /// the 900x600 canvas (pivot top-left, y down) rather than a
    /// VerticalLayoutGroup.
    /// </summary>
    public partial class LauncherUI : MonoBehaviour
    {
        /// <summary>
        /// Order must match the labels array in BuildTabStrip, since each tab button casts its loop
        /// index to Tab; the values also index _tabContent, _tabLabels and _tabIndicators.
        /// </summary>
        private enum Tab { Play, Display, Theme, Music, Voice }
        /// <summary>
        /// Read by UpdateTabIndicator to decide which marker to show; only ShowTab writes it.
        /// </summary>
        private Tab _currentTab = Tab.Play;

        /// <summary>
        /// Both buttons are built on the same rectangle in the Play pane; status changes decide
        /// which one is active, and SetActionLayout splits them side by side after a failed check.
        /// </summary>
        private GameObject _playButton;
        private GameObject _updateButton;
        /// <summary>
        /// Built over the button slot and activated only in the Updating state; every other handled
        /// state hides it.
        /// </summary>
        private GameObject _progressArea;
        /// <summary>
        /// Subscribed in Start before BuildPlayTab assigns these, so the status handler null-checks
        /// each one before use.
        /// </summary>
        private Text _statusLine;
        private Text _versionLine;
        private Text _headerText;
        private Image _progressFill;   // solid brass fill bar
        private Text _progressPercent; // "65%" centered over the bar
        private Text _progressDetail;  // "953 MB / 1466 MB · 12.4 MB/s · ~35s remaining"
        private Text _progressFile;    // "Downloading: ..."
        /// <summary>
        /// Added as a component in Start; its status and progress events drive the Play pane, and
        /// LaunchGame asks it whether a launch may begin.
        /// </summary>
        private UpdaterClient _updater;

        /// <summary>
        /// Left-hand status-bar text, rewritten per updater state; it starts as the initialization
        /// text set in BuildStatusBar.
        /// </summary>
        private Text _statusBarLeft;
        /// <summary>
        /// Sized to the five Tab values and indexed by (int)Tab; ShowTab skips null entries.
        /// </summary>
        private GameObject[] _tabContent = new GameObject[5];
        private Text[] _tabLabels = new Text[5];
        // Selected-tab marker -- one per tab, shown only for the active tab.
        private GameObject[] _tabIndicators = new GameObject[5];

        // Fonts loaded from Assets/Resources/Fonts/*; fall back to an OS
        // serif so labels stay visible.
        private Font _fontReg;
        /// <summary>
        /// Assigned once in Start before any MakeText call; MakeText still falls back per text if a
        /// font is null.
        /// </summary>
        private Font _fontBold;

        /// <summary>
        /// Loaded in Start before the tabs are built because the Display, Theme and Music panes
        /// read it while building; every control that changes it calls Save right away.
        /// </summary>
        private LauncherSettings _settings;

        /// <summary>
        /// Plays the user's tracks for preview; created with playOnAwake and loop off, and its
        /// volume follows _settings.musicVolume.
        /// </summary>
        private AudioSource _musicPreview;
        private Text _musicVolumeLabel;
        /// <summary>
        /// The width of this image is the visible volume level; AdjustVolume resizes it.
        /// </summary>
        private Image _musicVolumeFill;
        /// <summary>
        /// The playlist background rect; track rows, their buttons and the empty-list hint are
        /// created as its children, so their coordinates are relative to its top-left corner.
        /// </summary>
        private GameObject _musicTrackListContent;

        // ---- Layout constants ----
        private const float W = 900f;
        /// <summary>
        /// W and H are both the canvas size and the CanvasScaler reference resolution; Start also
        /// sets the window to this size.
        /// </summary>
        private const float H = 600f;
        private const float TITLE_H = 60f;
        /// <summary>
        /// The tab column and each tab button are TAB_W wide; tabs are stacked from TAB_TOP_Y at a
        /// pitch of TAB_H + TAB_GAP = 54.
        /// </summary>
        private const float TAB_W = 170f;
        private const float TAB_H = 50f;
        private const float TAB_TOP_Y = 76f;
        private const float TAB_GAP = 4f;
        /// <summary>
        /// The content pane spans x 194..876 and y 88..530, so it is 682 wide and 442 tall; 682 is
        /// the width used to center the Play pane's buttons and progress bar.
        /// </summary>
        private const float PANE_X0 = 194f;
        private const float PANE_Y0 = 88f;
        private const float PANE_X1 = 876f;
        private const float PANE_Y1 = 530f;
        /// <summary>
        /// Top of the status bar; its height reuses TAB_H, so 550 + 50 reaches the bottom edge at
        /// 600.
        /// </summary>
        private const float SB_Y = 550f;

        /// <summary>
        /// Set by BuildCanvas; every other Build method parents to it, so BuildCanvas must run
        /// first.
        /// </summary>
        private Canvas _canvas;

        // Title plaque placement.
        private const float PLAQUE_TOP = 5f;
        private const float PLAQUE_H = 34f;
        private const float PLAQUE_GAP = 10f;

        // Top-left position of the PLAY/UPDATE buttons in the Play pane.
        private float _actionX;
        /// <summary>
        /// Recorded in BuildPlayTab as the centered full-width button position; SetActionLayout
        /// offsets both buttons from it.
        /// </summary>
        private float _actionY;

        /// <summary>
        /// Shared palette; alpha bytes below FF make HIGHLIGHT, SHADOW and PANEL_DARK partly
        /// transparent.
        /// </summary>
        private static readonly Color BRASS        = new Color32(0xC8, 0xA0, 0x56, 0xFF);
        private static readonly Color BRASS_DIM    = new Color32(0x8C, 0x69, 0x32, 0xFF);
        private static readonly Color BRASS_GLOW   = new Color32(0xEB, 0xC3, 0x6E, 0xFF);
        private static readonly Color CREAM        = new Color32(0xE6, 0xDE, 0xC8, 0xFF);
        private static readonly Color HIGHLIGHT    = new Color32(0xFF, 0xF6, 0xDC, 0xC8);
        private static readonly Color SHADOW       = new Color32(0x06, 0x04, 0x03, 0xDC);
        private static readonly Color PANEL_DARK   = new Color32(0x18, 0x16, 0x16, 0xDC);
        private static readonly Color GREEN_OK     = new Color32(0x78, 0xC8, 0x78, 0xFF);
        private static readonly Color AMBER_WORK   = new Color32(0xEB, 0xAF, 0x46, 0xFF);
        private static readonly Color INACTIVE     = new Color32(0xA0, 0x9A, 0x8C, 0xFF);

        // Ink regions of the two plaque layers, in source pixel coordinates.
        private static readonly RectInt PLAQUE_UPPER_INK = new RectInt(29, 70, 518, 86);
        /// <summary>
        /// PlacePlaqueCrop turns a rect like these, measured from the image's top-left, into a
        /// RawImage uvRect so only that region is drawn.
        /// </summary>
        private static readonly RectInt PLAQUE_LOWER_INK = new RectInt(35, 181, 505, 115);

        /// <summary>
        /// Order matters: fonts load before any text is made, the updater's handlers are attached
        /// and settings loaded before the panes that use them, BuildCanvas runs before everything
        /// that parents to _canvas, ShowTab runs after all panes exist, and the update check is
        /// started last.
        /// </summary>
        void Start()
        {
            // Fixes the launcher window to the layout size in windowed mode, matching the canvas
            // reference resolution.
            Screen.SetResolution((int)W, (int)H, FullScreenMode.Windowed);

            // Bundled fonts from Assets/Resources/Fonts; fall back to a
            // dynamic OS serif if they don't load.
            _fontReg = Resources.Load<Font>("Fonts/Cinzel") ?? Font.CreateDynamicFontFromOSFont("Georgia", 14);
            _fontBold = Resources.Load<Font>("Fonts/Cinzel-Bold") ?? Font.CreateDynamicFontFromOSFont("Georgia", 14);

            // Handlers are attached here, before InitialUpdateCheck calls CheckForUpdates, so the
            // first status change reaches the UI.
            _updater = gameObject.AddComponent<UpdaterClient>();
            _updater.OnStatusChanged += OnUpdaterStatusChanged;
            _updater.OnProgress += OnUpdaterProgress;

            _settings = LauncherSettings.Load();

            _musicPreview = gameObject.AddComponent<AudioSource>();
            _musicPreview.playOnAwake = false;
            _musicPreview.loop = false;
            // Starts the preview at the saved volume; AdjustVolume and PreviewTrack keep it in
            // step later.
            _musicPreview.volume = _settings.musicVolume;

            BuildCanvas();
            BuildTitleBar();
            BuildTabStrip();
            BuildPlayTab();
            BuildDisplayTab();
            BuildThemeTab();
            BuildMusicTab();
            BuildVoiceTab();
            BuildStatusBar();

            // This first call also creates the tab markers, after every other element, so they
            // draw on top.
            ShowTab(Tab.Play);
            // Runs through a coroutine so the checks start only after the window has been built
            // and drawn.
            StartCoroutine(InitialUpdateCheck());
        }

        /// <summary>
        /// Wait one frame, then set the window title, make sure the desktop
        /// shortcut exists and check for updates.
        /// </summary>
        private IEnumerator InitialUpdateCheck()
        {
            yield return null;
            LauncherWindowTitle.Apply();
            DesktopShortcut.EnsureCreatedOnce();
            // From here on the updater reports through OnStatusChanged, which decides what the
            // Play pane shows.
            _updater.CheckForUpdates();
        }

        /// <summary>
        /// Maps each updater state to header text and color, status line, status bar, and which of
        /// PLAY, UPDATE and the progress area are active; states not listed in the switch leave
        /// those untouched, and the version line is refreshed after every call.
        /// </summary>
        private void OnUpdaterStatusChanged(UpdaterClient.State state, string message)
        {
            // Applied on every call so that leaving CheckFailed restores the single full-width
            // PLAY and UPDATE buttons and their labels; in CheckFailed the buttons become RETRY
            // and PLAY ANYWAY.
            SetActionLayout(state == UpdaterClient.State.CheckFailed);

            switch (state)
            {
                // Both start states hide every action, so PLAY can't be pressed again while a
                // launch is under way; the text shown is the updater's message.
                case UpdaterClient.State.Starting:
                case UpdaterClient.State.StartUnconfirmed:
                    if (_headerText != null) { _headerText.text = "STARTING..."; _headerText.color = AMBER_WORK; }
                    if (_statusLine != null) { _statusLine.text = "Status   " + message; _statusLine.color = AMBER_WORK; }
                    if (_statusBarLeft != null) _statusBarLeft.text = message;
                    if (_playButton != null) _playButton.SetActive(false);
                    if (_updateButton != null) _updateButton.SetActive(false);
                    if (_progressArea != null) _progressArea.SetActive(false);
                    break;
                // Idle hides both buttons but leaves the header, status line and progress area as
                // they were.
                case UpdaterClient.State.Idle:
                    if (_playButton != null) _playButton.SetActive(false);
                    if (_updateButton != null) _updateButton.SetActive(false);
                    break;
                case UpdaterClient.State.UpToDate:
                    if (_headerText != null) { _headerText.text = "READY TO PLAY"; _headerText.color = BRASS; }
                    if (_statusLine != null) { _statusLine.text = "Status   You're up to date"; _statusLine.color = GREEN_OK; }
                    if (_playButton != null) _playButton.SetActive(true);
                    if (_updateButton != null) _updateButton.SetActive(false);
                    if (_progressArea != null) _progressArea.SetActive(false);
                    if (_statusBarLeft != null) { _statusBarLeft.text = "All systems normal"; _statusBarLeft.color = CREAM; }
                    break;
                case UpdaterClient.State.CheckFailed:
                    if (_headerText != null) { _headerText.text = "COULD NOT CHECK"; _headerText.color = AMBER_WORK; }
                    if (_statusLine != null) { _statusLine.text = "Status   " + message; _statusLine.color = AMBER_WORK; }
                    // PLAY ANYWAY appears only when the updater reports the installed game can be
                    // launched without verification.
                    if (_playButton != null) _playButton.SetActive(_updater.CanLaunch(true));
                    if (_updateButton != null) _updateButton.SetActive(true);
                    if (_progressArea != null) _progressArea.SetActive(false);
                    if (_statusBarLeft != null) { _statusBarLeft.text = "Installed version has not been verified against the host"; _statusBarLeft.color = AMBER_WORK; }
                    break;
                case UpdaterClient.State.Checking:
                    if (_playButton != null) _playButton.SetActive(false);
                    if (_updateButton != null) _updateButton.SetActive(false);
                    if (_progressArea != null) _progressArea.SetActive(false);
                    if (_headerText != null) { _headerText.text = "CHECKING"; _headerText.color = AMBER_WORK; }
                    if (_statusLine != null) { _statusLine.text = "Status   " + message; _statusLine.color = AMBER_WORK; }
                    break;
                case UpdaterClient.State.UpdateAvailable:
                    if (_headerText != null) { _headerText.text = "UPDATE AVAILABLE"; _headerText.color = AMBER_WORK; }
                    // In this state message carries the available version, shown with a "v" prefix
                    // here and in the status bar.
                    if (_statusLine != null) { _statusLine.text = "Status   Your game is out of date — v" + message + " is available. Click UPDATE."; _statusLine.color = AMBER_WORK; }
                    if (_playButton != null) _playButton.SetActive(false);
                    if (_updateButton != null) _updateButton.SetActive(true);
                    if (_progressArea != null) _progressArea.SetActive(false);
                    if (_statusBarLeft != null) { _statusBarLeft.text = "Update available: v" + message; _statusBarLeft.color = AMBER_WORK; }
                    break;
                case UpdaterClient.State.Updating:
                    if (_headerText != null) { _headerText.text = "UPDATING"; _headerText.color = AMBER_WORK; }
                    if (_statusLine != null) { _statusLine.text = "Status   Downloading game files..."; _statusLine.color = AMBER_WORK; }
                    if (_playButton != null) _playButton.SetActive(false);
                    if (_updateButton != null) _updateButton.SetActive(false);
                    if (_progressArea != null) _progressArea.SetActive(true);
                    if (_statusBarLeft != null) { _statusBarLeft.text = "Update in progress — please don't close"; _statusBarLeft.color = AMBER_WORK; }
                    break;
                case UpdaterClient.State.Error:
                    // The same reddish color literal is used for the header, status line and
                    // status bar.
                    if (_headerText != null) { _headerText.text = "UPDATE FAILED"; _headerText.color = new Color(0.9f, 0.4f, 0.3f, 1f); }
                    if (_statusLine != null) { _statusLine.text = "Status   " + message; _statusLine.color = new Color(0.9f, 0.4f, 0.3f, 1f); }
                    if (_playButton != null) _playButton.SetActive(false);
                    if (_updateButton != null) _updateButton.SetActive(true);
                    if (_progressArea != null) _progressArea.SetActive(false);
                    if (_statusBarLeft != null) { _statusBarLeft.text = "Update failed — see Status"; _statusBarLeft.color = new Color(0.9f, 0.4f, 0.3f, 1f); }
                    break;
            }

            // Refreshed after every state so the shown version follows LocalVersion once a check
            // or update changes it.
            if (_versionLine != null)
                _versionLine.text = "Version  " + _updater.LocalVersion;
        }

        /// <summary>
        /// Human-readable download ETA; "--" when there is no estimate.
        /// </summary>
        private static string FormatEta(int seconds)
        {
            // Zero or negative means no estimate. Examples: 3725 gives "1h 02m 05s", 95 gives "1m
            // 35s", 42 gives "42s".
            if (seconds <= 0) return "--";
            System.TimeSpan ts = System.TimeSpan.FromSeconds(seconds);
            // Hours come from TotalHours, so they don't roll over into days: 90000 seconds gives
            // "25h 00m 00s".
            if (ts.TotalHours >= 1)
                return string.Format("{0}h {1:D2}m {2:D2}s", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
            // Below an hour, Minutes alone is the whole minute count.
            if (ts.TotalMinutes >= 1)
                return string.Format("{0}m {1:D2}s", ts.Minutes, ts.Seconds);
            return string.Format("{0}s", ts.Seconds);
        }

        /// <summary>
        /// Called by the updater with download progress; each label is null-checked, and the fill
        /// width is the only geometry changed.
        /// </summary>
        private void OnUpdaterProgress(float fraction, long bytesDone, long bytesTotal, float speedMBps, int etaSeconds, string currentFile)
        {
            // Fill is a solid brass rect sized to the fraction.
            if (_progressFill != null)
            {
                RectTransform fillRt = _progressFill.GetComponent<RectTransform>();
                // 534 is the 540-wide bar less the 3-pixel inset on each side set in
                // BuildProgressArea, so the two must change together; fraction 0.65 gives 347.1,
                // and clamping keeps the fill inside the track.
                fillRt.sizeDelta = new Vector2(Mathf.Clamp01(fraction) * (540f - 3f - 3f), fillRt.sizeDelta.y);
            }
            if (_progressPercent != null)
                _progressPercent.text = string.Format("{0}%", Mathf.RoundToInt(fraction * 100f));

            if (_progressDetail != null)
            {
                // Bytes to mebibytes with one decimal: 999292928 bytes gives "953.0".
                string done = (bytesDone / 1024.0 / 1024.0).ToString("F1");
                string total = (bytesTotal / 1024.0 / 1024.0).ToString("F1");
                _progressDetail.text = string.Format("{0} MB / {1} MB     ·     {2:F1} MB/s     ·     ~{3} remaining",
                    done, total, speedMBps, FormatEta(etaSeconds));
            }

            // A null or empty name leaves the last shown file in place.
            if (_progressFile != null && !string.IsNullOrEmpty(currentFile))
                _progressFile.text = "Downloading: " + currentFile;
        }

        // ----------------------------------------------------------------------
        // Canvas
        // ----------------------------------------------------------------------
        private void BuildCanvas()
        {
            // Creates the screen-space overlay canvas under this object, its scaler and raycaster,
            // an EventSystem if the scene lacks one, and a full-size background behind everything
            // built later.
            GameObject canvasObj = new GameObject("Canvas");
            canvasObj.transform.SetParent(transform, false);
            _canvas = canvasObj.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 1;

            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            // Scales the 900x600 layout to the actual screen, weighing width and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(W, H);
            scaler.matchWidthOrHeight = 0.5f;

            // Without a raycaster on the canvas none of the buttons would receive clicks.
            canvasObj.AddComponent<GraphicRaycaster>();

            // Only created when none exists, so a scene that already has one doesn't get a second.
            if (EventSystem.current == null)
            {
                GameObject esObj = new GameObject("EventSystem");
                esObj.AddComponent<EventSystem>();
                esObj.AddComponent<StandaloneInputModule>();
            }

            // Metal-base tiled behind everything.
            GameObject bg = new GameObject("BG");
            bg.transform.SetParent(canvasObj.transform, false);
            RectTransform bgRt = bg.AddComponent<RectTransform>();
            // Anchors at both corners with zero offsets stretch the background over the whole
            // canvas.
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;
            RawImage bgImg = bg.AddComponent<RawImage>();
            Texture2D metalBase = Resources.Load<Texture2D>("Textures/metal_base");
            if (metalBase != null)
            {
                bgImg.texture = metalBase;
                // Repeat wrap lets a uvRect larger than one tile the image; it is set on the
                // loaded texture itself, which the buttons loading the same resource share.
                metalBase.wrapMode = TextureWrapMode.Repeat;
                // One repeat per texture size: a 256-pixel texture gives 900/256 ≈ 3.5 repeats
                // across and 600/256 ≈ 2.3 down.
                bgImg.uvRect = new Rect(0, 0, W / metalBase.width, H / metalBase.height);
            }
            else
            {
                // Flat dark color when the texture resource is missing.
                bgImg.color = new Color(0.10f, 0.09f, 0.09f, 1f);
            }
        }

        // ----------------------------------------------------------------------
        // Title bar
        // ----------------------------------------------------------------------
        private void BuildTitleBar()
        {
            // Dark strip
            MakeRect("TitleStrip", _canvas.transform, 0, 0, W, TITLE_H, new Color(0f, 0f, 0f, 0.43137255f), false);

            // Frame trim along the bottom edge of the title strip — brass-on-metal
            // look instead of a thin divider rule.
            GameObject trim = new GameObject("TitleTrim");
            // Builds the dark title strip, a tiled trim band, a brass rule, the plaque and the
            // spaced subtitle, all parented directly to the canvas.
            trim.transform.SetParent(_canvas.transform, false);
            RectTransform trimRt = trim.AddComponent<RectTransform>();
            // The trim is 8 tall and starts at TITLE_H - 4, so it straddles the strip's bottom
            // edge from y 56 to 64.
            SetTopLeftRect(trimRt, 0, TITLE_H - 4, W, 8);
            RawImage trimImg = trim.AddComponent<RawImage>();
            Texture2D trimTex = Resources.Load<Texture2D>("Textures/metal_trim");
            if (trimTex != null)
            {
                trimImg.texture = trimTex;
                trimTex.wrapMode = TextureWrapMode.Repeat;
                // The vertical UV scale maps 8 texture rows onto the 8-pixel band so the trim
                // isn't stretched; horizontally it repeats as the background does.
                trimImg.uvRect = new Rect(0, 0, W / trimTex.width, 8f / trimTex.height);
            }
            else
            {
                trimImg.color = new Color(0.10f, 0.09f, 0.09f, 1f);
            }
            // Decorative only, so clicks pass through it.
            trimImg.raycastTarget = false;

            // Divider line below title bar
            MakeLine("TitleDiv", _canvas.transform, 0, TITLE_H + 4, W, 1, BRASS);

            // Title plaque.
            BuildTitlePlaque();

            // Placed at y 42, under the plaque area and above the trim, centered over the full
            // width.
            MakeText("Subtitle", _canvas.transform, "L A U N C H E R",
                     11, false, BRASS_DIM, 0, 42, W, 14, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Decodes an image stored as raw bytes in a TextAsset resource; returns null when the
        /// resource is missing or the bytes can't be decoded.
        /// </summary>
        private static Texture2D LoadPlaqueLayer(string resourcePath)
        {
            TextAsset asset = Resources.Load<TextAsset>(resourcePath);
            if (asset == null) return null;
            // The 2x2 size is a placeholder that LoadImage replaces with the decoded image's size;
            // mipmaps are requested so trilinear filtering has levels to blend when the plaque is
            // drawn smaller.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!tex.LoadImage(asset.bytes)) return null;
            tex.filterMode = FilterMode.Trilinear;
            // Clamp keeps the crop edges from sampling the opposite side of the image.
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        /// <summary>
        /// Shows only the ink region of tex inside a w by h rect on the canvas, with clicks passing
        /// through.
        /// </summary>
        private void PlacePlaqueCrop(string name, Texture2D tex, RectInt ink, float x, float y, float w, float h)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_canvas.transform, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            SetTopLeftRect(rt, x, y, w, h);
            RawImage img = go.AddComponent<RawImage>();
            img.texture = tex;
            // ink is measured from the top-left with y down, but UVs start at the bottom-left, so
            // v is one minus the ink's bottom edge: a region at y 70, 86 tall, in a 300-pixel-tall
            // image gives v = 1 - 156/300 = 0.48 and a height of 86/300 ≈ 0.287.
            img.uvRect = new Rect(
                (float)ink.x / tex.width,
                1f - (float)(ink.y + ink.height) / tex.height,
                (float)ink.width / tex.width,
                (float)ink.height / tex.height);
            img.raycastTarget = false;
        }

        // ----------------------------------------------------------------------
        // Tab strip
        // ----------------------------------------------------------------------
        private void BuildTabStrip()
        {
            // Tab column bg
            MakeRect("TabCol", _canvas.transform, 0, 65, TAB_W, H - 65, PANEL_DARK);
            // The tab column starts at y 65 below the title and runs to the bottom; this 1-pixel
            // line marks its right edge.
            MakeLine("TabColEdge", _canvas.transform, TAB_W, 65, 1, H - 65, BRASS_DIM);

            // Order must follow the Tab enum, since each button shows (Tab)index.
            string[] labels = { "PLAY", "DISPLAY", "THEME", "MUSIC", "VOICE" };
            for (int i = 0; i < labels.Length; i++)
            {
                // A fresh copy per iteration: the lambda below would otherwise capture the single
                // loop variable, and every tab would see its final value, 5.
                int idx = i;
                // PLAY sits at 76, then DISPLAY at 130, THEME at 184, MUSIC at 238 and VOICE at
                // 292.
                float y = TAB_TOP_Y + i * (TAB_H + TAB_GAP);

                GameObject btnObj = new GameObject("Tab_" + labels[i]);
                btnObj.transform.SetParent(_canvas.transform, false);
                RectTransform rt = btnObj.AddComponent<RectTransform>();
                SetTopLeftRect(rt, 0, y, TAB_W, TAB_H);

                Image img = btnObj.AddComponent<Image>();
                // Fully transparent but still a raycast target, so the whole tab area is
                // clickable.
                img.color = new Color(0, 0, 0, 0); // transparent hit area
                img.raycastTarget = true;

                Button btn = btnObj.AddComponent<Button>();
                btn.transition = Selectable.Transition.ColorTint;
                ColorBlock cb = btn.colors;
                // Normal, selected and disabled tints have zero alpha, so the tab stays invisible
                // except while hovered or pressed.
                cb.normalColor = new Color(1f, 1f, 1f, 0f);
                cb.highlightedColor = new Color(0.3f, 0.27f, 0.2f, 0.5f);
                cb.pressedColor = new Color(0.2f, 0.16f, 0.1f, 0.55f);
                cb.selectedColor = new Color(1f, 1f, 1f, 0f);
                cb.disabledColor = new Color(1f, 1f, 1f, 0f);
                btn.colors = cb;
                btn.onClick.AddListener(() => ShowTab((Tab)idx));

                // The label is a child of the button and is stored so ShowTab can recolor the
                // active tab.
                _tabLabels[i] = MakeText("Lbl_" + labels[i], btnObj.transform, labels[i],
                                         18, true, INACTIVE, 0, 0, TAB_W, TAB_H,
                                         TextAnchor.MiddleCenter, true);
            }
        }

        // ----------------------------------------------------------------------
        // PLAY pane — header, version, status, actions, progress, patch notes
        // ----------------------------------------------------------------------
        private void BuildPlayTab()
        {
            // Builds the Play pane: header, version and status texts, the shared PLAY/UPDATE slot,
            // the progress area over the same slot, and a patch-notes box; the texts and buttons
            // are kept in fields for the status handler.
            GameObject pane = MakeContentPane("PlayTab");
            _tabContent[(int)Tab.Play] = pane;

            float paneX = PANE_X0;
            float paneY = PANE_Y0;

            // Initial text only; OnUpdaterStatusChanged replaces it for each state.
            _headerText = MakeText("Header", pane.transform, "READY TO PLAY",
                                   28, true, BRASS,
                                   paneX + 24, paneY + 18, 400, 36, TextAnchor.UpperLeft);

            MakeLine("HeaderLine", pane.transform, paneX + 24, paneY + 56, 220, 1, BRASS);

            _versionLine = MakeText("VersionLine", pane.transform, "Version  v0.0.0",
                                    13, false, CREAM,
                                    paneX + 24, paneY + 66, H, 16, TextAnchor.UpperLeft);
            _statusLine = MakeText("StatusLine", pane.transform, "Status   Checking for updates...",
                                   13, false, AMBER_WORK,
                                   paneX + 24, paneY + 84, H, 16, TextAnchor.UpperLeft);

            // Action buttons
            float bigW = 360f;
            float bigH = 96f;
            // Centered in the 682-wide pane: 194 + (682 - 360) / 2 = 355, with bigY = 88 + 130 =
            // 218.
            float bigX = paneX + (682 - bigW) / 2f;
            float bigY = paneY + 130f;

            // The state is read at click time, so a press while CheckFailed is current launches
            // with acceptUnverified true.
            _playButton = MakeBigButton(pane.transform, bigX, bigY, bigW, bigH,
                                        "PlayButton", "PLAY",
                () => LaunchGame(_updater != null && _updater.CurrentState == UpdaterClient.State.CheckFailed));
            // Hidden until the updater reports a state that shows it.
            _playButton.SetActive(false);
            _actionX = bigX;
            _actionY = bigY;

            // Same rectangle as PLAY; the status handler keeps at most one of them active except
            // after a failed check.
            _updateButton = MakeBigButton(pane.transform, bigX, bigY, bigW, bigH,
                                          "UpdateButton", "UPDATE",
                () =>
                {
                    if (_updater != null) _updater.DownloadUpdate();
                });
            _updateButton.SetActive(false);

            // Progress area — replaces buttons while updating
            float progW = 540f;
            float progH = 32f;
            float progX = paneX + (682 - progW) / 2f;
            // Centered in the button slot: x = 194 + (682 - 540) / 2 = 265 and y = 218 + (96 - 32)
            // / 2 = 250.
            float progY = bigY + (bigH - progH) / 2f;
            _progressArea = BuildProgressArea(pane.transform, progX, progY, progW, progH);
            _progressArea.SetActive(false);

            // Patch notes block.
            float pnBgTop = bigY + bigH + 30f;
            // The box top is 218 + 96 + 30 = 344 and it ends 16 above the pane bottom, so its
            // height is 530 - 16 - 344 = 170.
            float pnBgH = PANE_Y1 - 16f - pnBgTop;
            float pnBgW = 650f;
            float pnBgX = paneX + 16f;

            MakeRect("NotesBG", pane.transform, pnBgX, pnBgTop, pnBgW, pnBgH,
                     new Color32(0x08, 0x06, 0x06, 0xC8));
            MakeLine("NotesT", pane.transform, pnBgX, pnBgTop,             pnBgW, 1, BRASS_DIM);
            MakeLine("NotesB", pane.transform, pnBgX, pnBgTop + pnBgH - 1, pnBgW, 1, BRASS_DIM);
            MakeLine("NotesL", pane.transform, pnBgX, pnBgTop,             1, pnBgH, BRASS_DIM);
            MakeLine("NotesR", pane.transform, pnBgX + pnBgW - 1, pnBgTop, 1, pnBgH, BRASS_DIM);

            MakeText("NotesHdr", pane.transform, "PATCH NOTES",
                     13, true, BRASS,
                     pnBgX + 14, pnBgTop + 8, 240, 16, TextAnchor.UpperLeft);
            MakeLine("NotesAccent", pane.transform, pnBgX + 14, pnBgTop + 28, 200, 1, BRASS_DIM);

            string[] notes = new string[] {
                "•  Launcher initialized — first run setup",
                "•  Check for updates on every launch",
                "•  Resolution + window mode apply to the game"
            };
            // Lines stack in 16-pixel steps from 36 below the box top.
            for (int i = 0; i < notes.Length; i++)
            {
                MakeText("Note_" + i, pane.transform, notes[i],
                         11, false, CREAM,
                         pnBgX + 14, pnBgTop + 36 + i * 16, pnBgW - 28, 14,
                         TextAnchor.UpperLeft);
            }
        }

        /// <summary>
        /// Builds a large textured button with a 2-pixel brass border and a single centered Text
        /// label; SetActionLayout later finds that label as the button's only Text child.
        /// </summary>
        private GameObject MakeBigButton(Transform parent,
            float x, float y, float w, float h,
            string goName, string label,
            UnityAction onClick)
        {
            GameObject btnObj = new GameObject(goName);
            btnObj.transform.SetParent(parent, false);
            RectTransform rt = btnObj.AddComponent<RectTransform>();
            SetTopLeftRect(rt, x, y, w, h);

            // Solid opaque metal-base fill, tiled to the button size.
            RawImage img = btnObj.AddComponent<RawImage>();
            // Loaded for each button; when present it tiles the same way as the background, scaled
            // to this button's size.
            Texture2D metalBase = Resources.Load<Texture2D>("Textures/metal_base");
            if (metalBase != null)
            {
                img.texture = metalBase;
                metalBase.wrapMode = TextureWrapMode.Repeat;
                img.uvRect = new Rect(0, 0, w / metalBase.width, h / metalBase.height);
            }
            else
            {
                // Flat fill when the texture is missing.
                img.color = new Color(0.18f, 0.16f, 0.16f, 1f);
            }
            img.raycastTarget = true;

            Button btn = btnObj.AddComponent<Button>();
            btn.transition = Selectable.Transition.ColorTint;
            ColorBlock cb = btn.colors;
            cb.normalColor = Color.white;
            // Tint multipliers: white leaves the texture as it is, the pressed color darkens it,
            // and the hover color has components above one.
            cb.highlightedColor = new Color(1.1f, 1.05f, 0.95f, 1f);
            cb.pressedColor = new Color(0.85f, 0.78f, 0.65f, 1f);
            btn.colors = cb;
            btn.onClick.AddListener(onClick);

            // Brass border
            MakeLine("BorT", btnObj.transform, 0, 0, w, 2, BRASS, relative: true);
            // Border lines are children in button-local coordinates; the bottom and right lines
            // are placed at h - 2 and w - 2 so they stay inside the rect.
            MakeLine("BorB", btnObj.transform, 0, h - 2, w, 2, BRASS, relative: true);
            MakeLine("BorL", btnObj.transform, 0, 0, 2, h, BRASS, relative: true);
            MakeLine("BorR", btnObj.transform, w - 2, 0, 2, h, BRASS, relative: true);

            // Added after the border lines, so it draws above them.
            MakeText(goName + "Text", btnObj.transform, label,
                     54, true, BRASS,
                     0, 0, w, h, TextAnchor.MiddleCenter, relative: true);
            // Returned so the caller can toggle and move it.
            return btnObj;
        }

        // ---------- PROGRESS AREA ----------
        private GameObject BuildProgressArea(Transform parent,
            float x, float y, float w, float h)
        {
            // Builds the bar, its percent label and two detail lines under one root, so toggling
            // the root shows or hides them all; the fill, percent, detail and file texts are
            // stored for OnUpdaterProgress.
            GameObject root = new GameObject("ProgressArea");
            root.transform.SetParent(parent, false);
            RectTransform rt = root.AddComponent<RectTransform>();
            // The root is 60 taller than the bar to hold the detail line at h + 8 and the file
            // line at h + 26, each 16 tall.
            SetTopLeftRect(rt, x, y, w, h + 60f);

            // Track background.
            MakeRect("Track", root.transform, 0, 0, w, h,
                     new Color32(0x08, 0x06, 0x06, 0xC8), relative: true);

            // Solid brass fill; its width grows in the progress callback.
            GameObject fillObj = MakeRect("Fill", root.transform, 3, 3, 0f, h - 6,
                BRASS_GLOW, relative: true);
            // Starts at zero width; OnUpdaterProgress sets its width from the fraction.
            _progressFill = fillObj.GetComponent<Image>();

            // Bevelled border: dark top/left, brass bottom/right.
            MakeLine("BorT", root.transform, 0, 0, w, 2, SHADOW, relative: true);
            MakeLine("BorB", root.transform, 0, h - 2, w, 2, BRASS_DIM, relative: true);
            MakeLine("BorL", root.transform, 0, 0, 2, h, SHADOW, relative: true);
            MakeLine("BorR", root.transform, w - 2, 0, 2, h, BRASS_DIM, relative: true);

            // Percent label centered over the bar.
            _progressPercent = MakeText("Percent", root.transform, "0%",
                                        15, true, CREAM,
                                        0, 0, w, h, TextAnchor.MiddleCenter,
                                        relative: true);

            // Detail + current-file lines below the bar.
            _progressDetail = MakeText("Detail", root.transform,
                "0 MB / 0 MB     ·     0 MB/s     ·     ~-- remaining",
                12, false, new Color32(0xB4, 0xAF, 0x9E, 0xFF), 0, h + 8, w, 16,
                TextAnchor.MiddleCenter, relative: true);
            // Later siblings draw on top in uGUI, so these texts, created after the fill, stay
            // readable over it.
            _progressFile = MakeText("File", root.transform,
                "Downloading: …",
                12, false, BRASS_DIM, 0, h + 26, w, 16,
                TextAnchor.MiddleCenter, relative: true);

            return root;
        }

        // ----------------------------------------------------------------------
        // DISPLAY pane
        // ----------------------------------------------------------------------
        private void BuildDisplayTab()
        {
            // Builds the Display pane with three cycling rows for resolution, window mode and
            // VSync; each setter writes the chosen index into _settings and saves at once.
            GameObject pane = MakeContentPane("DisplayTab");
            _tabContent[(int)Tab.Display] = pane;

            float paneX = PANE_X0;
            float paneY = PANE_Y0;

            MakeText("DispHdr", pane.transform, "DISPLAY",
                     28, true, BRASS,
                     paneX + 24, paneY + 18, 400, 36, TextAnchor.UpperLeft);
            MakeLine("DispLine", pane.transform, paneX + 24, paneY + 56, 160, 1, BRASS);

            // Rows sit 60 pixels apart; the getter lambdas read the settings when the row is built
            // and after each arrow press.
            BuildSettingRow(pane.transform, "Resolution", LauncherSettings.kResolutions,
                () => _settings.displayResolutionIndex,
                v => { _settings.displayResolutionIndex = v; _settings.Save(); },
                paneX + 24, paneY + 90);
            BuildSettingRow(pane.transform, "Window mode", LauncherSettings.kWindowModes,
                () => _settings.displayWindowModeIndex,
                v => { _settings.displayWindowModeIndex = v; _settings.Save(); },
                paneX + 24, paneY + 150);
            BuildSettingRow(pane.transform, "VSync", LauncherSettings.kVsync,
                () => _settings.displayVsyncIndex,
                v => { _settings.displayVsyncIndex = v; _settings.Save(); },
                paneX + 24, paneY + 210);

            MakeText("DispNote", pane.transform, "Saved instantly. The game reads these on startup.",
                     13, false, CREAM,
                     paneX + 24, paneY + 280, H, 18, TextAnchor.UpperLeft);
            MakeText("DispAspect", pane.transform, "Aspect ratio is fixed at 4:3. Widescreen monitors letterbox.",
                     11, false, BRASS_DIM,
                     paneX + 24, paneY + 308, H, 16, TextAnchor.UpperLeft);
        }

        private void BuildThemeTab()
        {
            // Builds the Theme pane with one cycling row whose setter stores the theme index and
            // saves at once.
            GameObject pane = MakeContentPane("ThemeTab");
            _tabContent[(int)Tab.Theme] = pane;

            float paneX = PANE_X0;
            float paneY = PANE_Y0;

            MakeText("ThemeHdr", pane.transform, "THEME",
                     28, true, BRASS,
                     paneX + 24, paneY + 18, 400, 36, TextAnchor.UpperLeft);
            MakeLine("ThemeLine", pane.transform, paneX + 24, paneY + 56, 130, 1, BRASS);

            BuildSettingRow(pane.transform, "UI theme", LauncherSettings.kThemes,
                () => _settings.themeUIIndex,
                v => { _settings.themeUIIndex = v; _settings.Save(); },
                paneX + 24, paneY + 90);

            MakeText("ThemeNote", pane.transform,
                     "Switch the in-game UI theme. Only Marble is fully built right now.",
                     13, false, CREAM,
                     paneX + 24, paneY + 160, H, 18, TextAnchor.UpperLeft);
        }

        // ----------------------------------------------------------------------
        // MUSIC pane — the player's own playlist + preview controls.
        // ----------------------------------------------------------------------
        private void BuildMusicTab()
        {
            // Builds the Music pane: help text, a volume bar with step buttons, the add, stop and
            // clear buttons, and the playlist box whose rows RefreshMusicTrackList draws.
            GameObject pane = MakeContentPane("MusicTab");
            _tabContent[(int)Tab.Music] = pane;

            float paneX = PANE_X0;
            float paneY = PANE_Y0;

            MakeText("MusicHdr", pane.transform, "MUSIC",
                     28, true, BRASS,
                     paneX + 24, paneY + 18, 400, 36, TextAnchor.UpperLeft);
            MakeLine("MusicLine", pane.transform, paneX + 24, paneY + 56, 130, 1, BRASS);

            MakeText("MusicHelp", pane.transform,
                     "Add MP3, OGG, or WAV files here to build your in-game music playlist. " +
                     "Click ADD TRACKS to pick files from your computer. While playing the game, " +
                     "press F12 to play/pause/skip — but tracks must be added here in the launcher.",
                     12, false, CREAM,
                     paneX + 24, paneY + 64, 580, 30, TextAnchor.UpperLeft);

            // ---- Preview volume row ----
            MakeText("VolLabel", pane.transform, "Preview volume",
                     14, true, CREAM,
                     paneX + 24, paneY + 100, 140, 22, TextAnchor.UpperLeft);
            // Runs after the settings load because the fill width comes from the saved volume; its
            // width of 320 is the one AdjustVolume assumes.
            BuildVolumeSlider(pane.transform, paneX + 174, paneY + 104, 320, 16);
            // Same percentage format that AdjustVolume writes later: 0.7 shows "70%".
            _musicVolumeLabel = MakeText("VolPct", pane.transform,
                                         Mathf.RoundToInt(_settings.musicVolume * 100f) + "%",
                                         13, true, BRASS,
                                         paneX + 506, paneY + 104, 60, 16, TextAnchor.UpperLeft);

            // ---- Track controls ----
            MakePlainBrassButton(pane.transform, paneX + 24,  paneY + 140, 140, 28, "ADD TRACKS",
                OnAddMusicTracksClick);
            MakePlainBrassButton(pane.transform, paneX + 174, paneY + 140, 140, 28, "STOP PREVIEW",
                OnStopPreviewClick);
            MakePlainBrassButton(pane.transform, paneX + 324, paneY + 140, 140, 28, "CLEAR LIST",
                OnClearTracksClick);

            // ---- Track list ----
            MakeText("PlaylistHdr", pane.transform, "PLAYLIST",
                     13, true, BRASS,
                     paneX + 24, paneY + 188, 200, 16, TextAnchor.UpperLeft);
            MakeLine("PlaylistLine", pane.transform, paneX + 24, paneY + 206, 200, 1, BRASS_DIM);

            // listTop = 88 + 220 = 308 and listH = 530 - 24 - 308 = 198; the width 876 - 194 - 48
            // = 634 leaves 24-pixel margins on both sides of the pane.
            float listTop = paneY + 220;
            float listH = PANE_Y1 - 24 - listTop;
            GameObject listBg = MakeRect("ListBG", pane.transform, paneX + 24, listTop,
                                         PANE_X1 - paneX - 48, listH,
                                         new Color32(0x08, 0x06, 0x06, 0xC8));
            MakeLine("ListT", pane.transform, paneX + 24, listTop,             PANE_X1 - paneX - 48, 1, BRASS_DIM);
            MakeLine("ListB", pane.transform, paneX + 24, listTop + listH - 1, PANE_X1 - paneX - 48, 1, BRASS_DIM);
            MakeLine("ListL", pane.transform, paneX + 24, listTop,             1, listH, BRASS_DIM);
            // The right border sits at the left edge plus the width minus one, so it lies inside
            // the box.
            MakeLine("ListR", pane.transform, paneX + 24 + PANE_X1 - paneX - 48 - 1, listTop, 1, listH, BRASS_DIM);
            // Rows are parented to the background rect itself, so their positions are relative to
            // its top-left.
            _musicTrackListContent = listBg;

            // The first row starts 12 right and 8 down from the box's top-left.
            RefreshMusicTrackList(12, 8);
        }

        /// <summary>
        /// Draws the volume track, a fill sized from the saved volume, and - and + buttons that
        /// step it by 0.1.
        /// </summary>
        private void BuildVolumeSlider(Transform parent, float x, float y, float w, float h)
        {
            // Track bar
            MakeRect("VTrack", parent, x, y, w, h, new Color32(0x08, 0x06, 0x06, 0xDC));
            MakeLine("VT_T", parent, x, y, w, 1, SHADOW);
            MakeLine("VT_L", parent, x, y, 1, h, SHADOW);
            MakeLine("VT_B", parent, x, y + h - 1, w, 1, BRASS_DIM);
            MakeLine("VT_R", parent, x + w - 1, y, 1, h, BRASS_DIM);

            // Fill (width driven by _settings.musicVolume)
            float fillW = Mathf.Clamp01(_settings.musicVolume) * (w - 4f);
            // Inset by 2 pixels: with volume 0.7 and w 320 the fill is 0.7 × 316 = 221.2 wide.
            GameObject fillObj = MakeRect("VFill", parent, x + 2, y + 2, fillW, h - 4, BRASS_GLOW);
            _musicVolumeFill = fillObj.GetComponent<Image>();

            // Step buttons
            MakePlainBrassButton(parent, x + w + 6,  y - h * 0.5f, 32, 32, "-",
                () => AdjustVolume(-0.1f));
            // The 32-pixel buttons start h/2 above the track, so their centers line up with the
            // center of the 16-pixel track.
            MakePlainBrassButton(parent, x + w + 6 + 36, y - h * 0.5f, 32, 32, "+",
                () => AdjustVolume(0.1f));
        }

        /// <summary>
        /// Changes the saved volume, applies it to the preview source at once, and redraws the fill
        /// and the percentage.
        /// </summary>
        private void AdjustVolume(float delta)
        {
            // Clamped to 0..1: 0.95 + 0.1 becomes 1, and 0.05 - 0.1 becomes 0.
            _settings.musicVolume = Mathf.Clamp01(_settings.musicVolume + delta);
            _settings.Save();
            _musicPreview.volume = _settings.musicVolume;

            if (_musicVolumeFill != null)
            {
                RectTransform rt = _musicVolumeFill.GetComponent<RectTransform>();
                // 316 is the 320 width given in BuildMusicTab less the 2-pixel inset on each side;
                // a different slider width needs this changed too.
                rt.sizeDelta = new Vector2(_settings.musicVolume * (320f - 4f), rt.sizeDelta.y);
            }
            if (_musicVolumeLabel != null)
                _musicVolumeLabel.text = Mathf.RoundToInt(_settings.musicVolume * 100f) + "%";
        }

        /// <summary>
        /// Opens a multi-select file dialog, appends each chosen path not already listed, then
        /// saves and redraws.
        /// </summary>
        private void OnAddMusicTracksClick()
        {
            string[] picked = WindowsFileDialog.OpenFiles("Add music tracks",
                "Audio files (*.mp3;*.ogg;*.wav)|*.mp3;*.ogg;*.wav|All files (*.*)|*.*");
            // Cancelling or choosing nothing returns before anything is saved.
            if (picked == null || picked.Length == 0) return;

            foreach (string path in picked)
            {
                // Exact string match, so the same path string is never added twice.
                if (!_settings.musicTrackPaths.Contains(path))
                    _settings.musicTrackPaths.Add(path);
            }
            _settings.Save();
            RefreshMusicTrackListFromCached();
        }

        /// <summary>
        /// Only stops when something is playing; the loaded clip stays on the source.
        /// </summary>
        private void OnStopPreviewClick()
        {
            if (_musicPreview != null && _musicPreview.isPlaying) _musicPreview.Stop();
        }

        private void OnClearTracksClick()
        {
            _settings.musicTrackPaths.Clear();
            _settings.Save();
            // Also stops any preview, since no listed track remains.
            OnStopPreviewClick();
            RefreshMusicTrackListFromCached();
        }

        // Cached layout anchor so Add/Clear can re-draw without losing the
        // rows' top-left position, measured from the list rect's own top-left corner.
        private float _musicListAnchorX, _musicListAnchorY;

        /// <summary>
        /// Stores where the rows start inside the list box, then draws; Add, Clear and Remove later
        /// redraw from the stored position.
        /// </summary>
        private void RefreshMusicTrackList(float startX, float startY)
        {
            _musicListAnchorX = startX;
            _musicListAnchorY = startY;
            RefreshMusicTrackListFromCached();
        }

        /// <summary>
        /// Rebuilds the playlist from _settings.musicTrackPaths: removes the old rows, then draws
        /// one numbered row with PLAY and REMOVE buttons per path, or a single hint line when the
        /// list is empty.
        /// </summary>
        private void RefreshMusicTrackListFromCached()
        {
            if (_musicTrackListContent == null) return;

            // Kill existing rows, their buttons and the empty-list label.
            Transform parent = _musicTrackListContent.transform;
            // Walks backwards so the indexes of children not yet visited stay valid.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                // Matches the names created below, plus the "Btn_" prefix that
                // MakePlainBrassButton gives every button.
                if (child.name.StartsWith("Row_") || child.name.StartsWith("Empty_") || child.name.StartsWith("Btn_"))
                    Destroy(child.gameObject);
            }

            float rowH = 22f;
            float startX = _musicListAnchorX;
            float startY = _musicListAnchorY;

            if (_settings.musicTrackPaths.Count == 0)
            {
                MakeText("Empty_None", _musicTrackListContent.transform,
                         "(no tracks added — click ADD TRACKS to choose your own)",
                         12, false, BRASS_DIM,
                         startX, startY, H, 18, TextAnchor.UpperLeft);
                return;
            }

            for (int i = 0; i < _settings.musicTrackPaths.Count; i++)
            {
                // Copied so each REMOVE lambda keeps its own index instead of the shared loop
                // variable.
                int idx = i;
                string path = _settings.musicTrackPaths[i];
                string filename = System.IO.Path.GetFileName(path);
                // Numbered from one and shows only the file name: "C:\Music\song.ogg" at index 0
                // becomes "1. song.ogg".
                string label = (i + 1) + ". " + filename;
                // Rows are 22 apart from the anchor: the third row starts at 8 + 44 = 52.
                float y = startY + i * rowH;

                MakeText("Row_" + i, _musicTrackListContent.transform, label,
                         12, false, CREAM,
                         startX, y, 460, 18, TextAnchor.UpperLeft);
                // Buttons sit 4 pixels above the 18-tall row text so the 24-tall button is
                // centered on it; each row's lambda captures its own path.
                MakePlainBrassButton(_musicTrackListContent.transform, startX + 470, y - 4, 56, 24, "PLAY",
                    () => StartCoroutine(PreviewTrack(path)));
                MakePlainBrassButton(_musicTrackListContent.transform, startX + 532, y - 4, 64, 24, "REMOVE",
                    () =>
                    {
                        // The index stays correct because the list is redrawn after each change,
                        // giving fresh lambdas with new indexes.
                        _settings.musicTrackPaths.RemoveAt(idx);
                        _settings.Save();
                        RefreshMusicTrackListFromCached();
                    });
            }
        }

        /// <summary>
        /// Loads the file at path as an AudioClip through UnityWebRequest and plays it on the
        /// preview source; a failed load logs a warning and leaves the source stopped.
        /// </summary>
        private IEnumerator PreviewTrack(string path)
        {
            if (_musicPreview == null) yield break;

            // Stops the current preview first, so a failed load doesn't leave the previous track
            // playing.
            _musicPreview.Stop();

            string url = "file:///" + path.Replace("\\", "/");
            // The using block disposes the request when the coroutine leaves it, on success or on
            // an early exit.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.UNKNOWN))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[Music] Could not load " + path + ": " + req.error);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null) yield break;

                _musicPreview.clip = clip;
                // Set again here in case the volume changed while the clip was loading.
                _musicPreview.volume = _settings.musicVolume;
                _musicPreview.Play();
            }
        }

        // ----------------------------------------------------------------------
        // VOICE pane
        // ----------------------------------------------------------------------
        private void BuildVoiceTab()
        {
            // Builds the Voice pane: a header and a single note line.
            GameObject pane = MakeContentPane("VoiceTab");
            _tabContent[(int)Tab.Voice] = pane;

            float paneX = PANE_X0;
            float paneY = PANE_Y0;

            MakeText("VoiceHdr", pane.transform, "VOICE",
                     28, true, BRASS,
                     paneX + 24, paneY + 18, 400, 36, TextAnchor.UpperLeft);
            MakeLine("VoiceLine", pane.transform, paneX + 24, paneY + 56, 130, 1, BRASS);

            MakeText("VoiceNote", pane.transform,
                     "Microphone + push-to-talk config. Coming in next iteration.",
                     13, false, CREAM,
                     paneX + 24, paneY + 90, H, 16, TextAnchor.UpperLeft);
        }

        // ----------------------------------------------------------------------
        // Setting row: label + value slot + prev/next arrow buttons
        // ----------------------------------------------------------------------
        private void BuildSettingRow(Transform parent, string label, string[] options,
                                     System.Func<int> getIdx, System.Action<int> setIdx,
                                     float x, float y)
        {
            MakeText("L_" + label, parent, label,
                     14, true, CREAM,
                     x, y, 160, 22, TextAnchor.UpperLeft);

            float slotX = x + 180;
            float slotW = 280;
            MakeRect("Slot", parent, slotX, y, slotW, 32,
                     new Color32(0x08, 0x06, 0x06, 0xE6));
            MakeLine("SlotT", parent, slotX, y,            slotW, 2, SHADOW);
            MakeLine("SlotL", parent, slotX, y,            2, 32, SHADOW);
            MakeLine("SlotB", parent, slotX, y + 30,       slotW, 2, BRASS_DIM);
            MakeLine("SlotR", parent, slotX + slotW - 2, y, 2, 32, BRASS_DIM);

            // Clamped so a stored index outside the list still shows a valid option.
            int initIdx = Mathf.Clamp(getIdx(), 0, options.Length - 1);
            Text valueText = MakeText("V_" + label, parent, options[initIdx],
                                      14, false, CREAM,
                                      slotX, y, slotW, 32,
                                      TextAnchor.MiddleCenter);

            // Redraws the value after a change, reading back through the getter so it shows what
            // was stored.
            System.Action refreshValue = () =>
            {
                int n = Mathf.Clamp(getIdx(), 0, options.Length - 1);
                valueText.text = options[n];
            };

            MakePlainBrassButton(parent, slotX + slotW + 6, y, 32, 32, "<",
                () =>
                {
                    // Wraps around: with 3 options, index 0 steps back to 2; adding Length keeps
                    // the dividend from going negative.
                    int n = (getIdx() - 1 + options.Length) % options.Length;
                    setIdx(n);
                    refreshValue();
                });
            MakePlainBrassButton(parent, slotX + slotW + 6 + 36, y, 32, 32, ">",
                () =>
                {
                    // Wraps forward: with 3 options, index 2 steps to 0.
                    int n = (getIdx() + 1) % options.Length;
                    setIdx(n);
                    refreshValue();
                });
        }

        /// <summary>
        /// Builds a small textured button with a one-pixel bevel and a centered label; its name is
        /// "Btn_" plus the label, which the playlist refresh relies on to remove old buttons.
        /// </summary>
        private void MakePlainBrassButton(Transform parent,
            float x, float y, float w, float h, string label,
            UnityAction onClick)
        {
            GameObject btnObj = new GameObject("Btn_" + label);
            btnObj.transform.SetParent(parent, false);
            RectTransform rt = btnObj.AddComponent<RectTransform>();
            SetTopLeftRect(rt, x, y, w, h);

            RawImage img = btnObj.AddComponent<RawImage>();
            // Uses the same tiling rule as the big buttons, scaled to this button's size.
            Texture2D metalBase = Resources.Load<Texture2D>("Textures/metal_base");
            if (metalBase != null)
            {
                img.texture = metalBase;
                metalBase.wrapMode = TextureWrapMode.Repeat;
                img.uvRect = new Rect(0, 0, w / metalBase.width, h / metalBase.height);
            }
            img.raycastTarget = true;

            Button btn = btnObj.AddComponent<Button>();
            btn.transition = Selectable.Transition.ColorTint;
            // A null handler leaves the button with no listener.
            if (onClick != null) btn.onClick.AddListener(onClick);

            // Inner bevel
            MakeLine("T", btnObj.transform, 0, 0, w, 1, HIGHLIGHT, relative: true);
            MakeLine("L", btnObj.transform, 0, 0, 1, h, HIGHLIGHT, relative: true);
            // Light top and left edges with dark bottom and right edges make the button look
            // raised.
            MakeLine("B", btnObj.transform, 0, h - 1, w, 1, SHADOW, relative: true);
            MakeLine("R", btnObj.transform, w - 1, 0, 1, h, SHADOW, relative: true);

            MakeText("L_" + label, btnObj.transform, label,
                     16, true, CREAM,
                     0, 0, w, h, TextAnchor.MiddleCenter, relative: true);
        }

        // ----------------------------------------------------------------------
        // Status bar
        // ----------------------------------------------------------------------
        private void BuildStatusBar()
        {
            // The background is TAB_H tall, so it runs from 550 to the bottom edge at 600.
            MakeRect("StatusBG", _canvas.transform, 0, SB_Y, W, TAB_H,
                     new Color32(0x0A, 0x08, 0x08, 0xDC));
            MakeLine("StatusTop", _canvas.transform, 0, SB_Y, W, 1, BRASS_DIM);

            // Kept in a field because state changes rewrite it.
            _statusBarLeft = MakeText("StatusL", _canvas.transform, "Initializing...",
                                      11, false, CREAM, 24, SB_Y + 14, H, 16,
                                      TextAnchor.UpperLeft);

            // Fixed right-aligned text; nothing updates it later.
            MakeText("StatusR", _canvas.transform, "Anunna-Ki: Katabasis  ·  203.0.113.55",
                     11, false, BRASS_DIM, 580, SB_Y + 14, 300, 16,
                     TextAnchor.MiddleRight);
        }


        // ----------------------------------------------------------------------
        // Content pane: bevel/shadow border + dark translucent body.
        // ----------------------------------------------------------------------
        private GameObject MakeContentPane(string name)
        {
            // Each pane root covers the whole canvas so its children use canvas coordinates, while
            // the visible body is drawn at the pane bounds; ShowTab toggles the root.
            GameObject pane = new GameObject(name);
            pane.transform.SetParent(_canvas.transform, false);
            RectTransform rt = pane.AddComponent<RectTransform>();
            SetTopLeftRect(rt, 0, 0, W, H);

            // 682 by 442 with the current constants.
            float w = PANE_X1 - PANE_X0;
            float h = PANE_Y1 - PANE_Y0;
            MakeRect("PaneBG", pane.transform, PANE_X0, PANE_Y0, w, h,
                     new Color32(0x0A, 0x08, 0x08, 0x64));
            // Brass top and left edges with shadow on the bottom and right.
            MakeLine("PaneT", pane.transform, PANE_X0, PANE_Y0, w, 1, BRASS_DIM);
            MakeLine("PaneL", pane.transform, PANE_X0, PANE_Y0, 1, h, BRASS_DIM);
            MakeLine("PaneB", pane.transform, PANE_X0, PANE_Y1 - 1, w, 1, SHADOW);
            MakeLine("PaneR", pane.transform, PANE_X1 - 1, PANE_Y0, 1, h, SHADOW);

            return pane;
        }

        // ----------------------------------------------------------------------
        // UI helpers
        // ----------------------------------------------------------------------
        private GameObject MakeRect(string name, Transform parent, float x, float y, float w, float h, Color color, bool relative = false)
        {
            // Creates a plain Image rect with the given color; relative chooses
            // SetTopLeftRectRelative instead of SetTopLeftRect for positioning.
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            RectTransform rt = obj.AddComponent<RectTransform>();
            if (relative)
                SetTopLeftRectRelative(rt, x, y, w, h);
            else
                SetTopLeftRect(rt, x, y, w, h);
            Image img = obj.AddComponent<Image>();
            img.color = color;
            // Decorations never block clicks; clickable objects set their own raycast targets.
            img.raycastTarget = false;
            return obj;
        }

        /// <summary>
        /// Lines are just thin rects: a width or height of 1 or 2 gives a rule.
        /// </summary>
        private GameObject MakeLine(string name, Transform parent, float x, float y, float w, float h, Color color, bool relative = false)
        {
            return MakeRect(name, parent, x, y, w, h, color, relative);
        }

        /// <summary>
        /// Creates a Text that ignores clicks, picks the bold or regular font, and lets the string
        /// run past its rect.
        /// </summary>
        private Text MakeText(string name, Transform parent, string text,
                              int fontSize, bool bold, Color color,
                              float x, float y, float w, float h,
                              TextAnchor align = TextAnchor.UpperLeft,
                              bool relative = false)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            RectTransform rt = obj.AddComponent<RectTransform>();
            if (relative)
                SetTopLeftRectRelative(rt, x, y, w, h);
            else
                SetTopLeftRect(rt, x, y, w, h);
            Text t = obj.AddComponent<Text>();
            t.text = text;
            t.fontSize = fontSize;
            t.color = color;
            t.alignment = align;
            // Fall back to an OS serif when the bundled font is missing.
            t.font = bold ? _fontBold : _fontReg;
            if (t.font == null)
            {
                t.font = Font.CreateDynamicFontFromOSFont("Georgia", fontSize);
            }
            // Overflow in both directions means long strings are drawn past the rect instead of
            // being cut off or wrapped.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        // Anchor both to top-left of parent; rect size = (w, h). Lets us
        // place elements with absolute coordinates (x from left,
        // y from top) without computing per-element anchor offsets.
        private void SetTopLeftRect(RectTransform rt, float x, float y, float w, float h)
        {
            // Example: x 355, y 218 gives anchoredPosition (355, -218), since y grows downward in
            // this layout but upward in Unity.
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Sets the same anchors, pivot, position and size as SetTopLeftRect.
        /// </summary>
        private void SetTopLeftRectRelative(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        // ----------------------------------------------------------------------
        // Tab switching
        // ----------------------------------------------------------------------
        private void ShowTab(Tab tab)
        {
            // Activates only the chosen pane root, colors its label CREAM and the others INACTIVE,
            // then updates the markers.
            _currentTab = tab;
            for (int i = 0; i < _tabContent.Length; i++)
            {
                if (_tabContent[i] != null)
                    _tabContent[i].SetActive(i == (int)tab);
            }
            for (int i = 0; i < _tabLabels.Length; i++)
            {
                if (_tabLabels[i] != null)
                    _tabLabels[i].color = (i == (int)tab) ? CREAM : INACTIVE;
            }
            UpdateTabIndicator();
        }

        // Lazily creates one thin brass marker at the left edge of each tab;
        // only the marker of the selected tab is shown.
        private void UpdateTabIndicator()
        {
            // Markers are created on the first call, then only shown or hidden after that.
            for (int i = 0; i < _tabIndicators.Length; i++)
            {
                if (_tabIndicators[i] == null)
                {
                    // Same y as the tab it marks; 4 pixels wide along the left edge.
                    float y = TAB_TOP_Y + i * (TAB_H + TAB_GAP);
                    _tabIndicators[i] = MakeRect("TabSel_" + i, _canvas.transform,
                        0, y, 4f, TAB_H, BRASS);
                    // Moved to the last sibling so it draws over the tab buttons and panes already
                    // on the canvas.
                    _tabIndicators[i].transform.SetSiblingIndex(_canvas.transform.childCount - 1);
                }
                _tabIndicators[i].SetActive(i == (int)_currentTab);
            }
        }

        // --- Action Buttons Layout ---
        // When the update check failed, RETRY and PLAY ANYWAY sit side by
        // side; otherwise each button takes the full centered slot.
        private void SetActionLayout(bool checkFailed)
        {
            // Does nothing until both buttons exist.
            if (_playButton == null || _updateButton == null) return;

            RectTransform updateRt = _updateButton.GetComponent<RectTransform>();
            RectTransform playRt = _playButton.GetComponent<RectTransform>();

            // includeInactive is true because either button may be hidden when the layout changes.
            Text playLabel = _playButton.GetComponentInChildren<Text>(true);
            Text updLabel = _updateButton.GetComponentInChildren<Text>(true);

            float buttonW = checkFailed ? 260 : 360;
            // After a failed check UPDATE (RETRY) goes to 355 - 90 = 265 and PLAY to 355 + 190 =
            // 545, each 260 wide, leaving a 20-pixel gap; otherwise both return to 355 at width
            // 360.
            SetTopLeftRect(updateRt,
                checkFailed ? _actionX - 90f : _actionX,
                _actionY, 
                buttonW, 96f);
                
            SetTopLeftRect(playRt,
                checkFailed ? _actionX + 190f : _actionX,
                _actionY, 
                buttonW, 96f);

            if (playLabel != null)
            {
                playLabel.text = checkFailed ? "PLAY ANYWAY" : "PLAY";
                // Smaller fonts so the longer labels fit the narrower buttons.
                playLabel.fontSize = checkFailed ? 28 : 54;
            }
            
            if (updLabel != null)
            {
                updLabel.text = checkFailed ? "RETRY" : "UPDATE";
                updLabel.fontSize = checkFailed ? 36 : 54;
            }
        }

        // ----------------------------------------------------------------------
        // PLAY handler
        // ----------------------------------------------------------------------
        private void LaunchGame(bool acceptUnverified = false)
        {
            // Does nothing when the updater refuses the launch; acceptUnverified is true only when
            // PLAY was pressed while the check had failed.
            if (_updater == null || !_updater.BeginLaunch(acceptUnverified))
                return;
            StartCoroutine(StartGameCoroutine());
        }

        /// <summary>
        /// Hands the failure back to the updater and shows the reason in the status line; the
        /// header is left for the updater's next state change.
        /// </summary>
        private void StartFailed(string message)
        {
            _updater.LaunchFailed();
            if (_statusLine != null)
            {
                _statusLine.text = "Status   " + message;
                _statusLine.color = AMBER_WORK;
            }
        }

        private IEnumerator StartGameCoroutine()
        {
            // Two frames pass before the file check and the process start, so the UI can redraw
            // after BeginLaunch first.
            yield return null;
            yield return null;

            // The executable is found by a fixed name inside the updater's install directory,
            // which is also used as the working directory.
            string exePath = System.IO.Path.Combine(_updater.InstallDir, "Heldenian Journey.exe");
            if (!System.IO.File.Exists(exePath))
            {
                StartFailed("Game files not found — try update first.");
                yield break;
            }

            // A 30-second real-time limit, unaffected by time scale, shared by the wait for
            // Process.Start and the wait for the window.
            float deadline = Time.realtimeSinceStartup + 30f;
            // Process.Start runs on a worker thread so the launcher keeps drawing frames while it
            // blocks.
            Task<Process> start = Task.Run(() => Process.Start(new ProcessStartInfo(exePath)
            {
                UseShellExecute = false,
                WorkingDirectory = _updater.InstallDir
            }));
            bool timedOut = false;
            // Polls once per frame; after the deadline the updater is told once that the start is
            // unconfirmed, but the loop keeps waiting for the task.
            while (!start.IsCompleted)
            {
                if (!timedOut && Time.realtimeSinceStartup >= deadline)
                {
                    timedOut = true;
                    _updater.StartUnconfirmed();
                }
                yield return null;
            }
            // An exception or cancellation in the task counts as a failed start.
            if (start.IsFaulted || start.IsCanceled)
            {
                StartFailed("Could not start the game. Check the installed files, then try again.");
                yield break;
            }

            Process process = start.Result;
            // A null result means no process object came back, so the start can't be watched and
            // is reported as unconfirmed.
            if (process == null)
            {
                _updater.StartUnconfirmed();
                yield break;
            }

            // Disposes the Process handle when the coroutine leaves the loop by any path.
            using (process)
            {
                while (true)
                {
                    bool exited = false, visible = false, stateLost = false;
                    try
                    {
                        // Refresh discards cached process data so HasExited and MainWindowHandle
                        // are read fresh each frame.
                        process.Refresh();
                        exited = process.HasExited;
                        // A non-zero main window handle means the game has shown its window.
                        if (!exited) visible = process.MainWindowHandle != System.IntPtr.Zero;
                    }
                    catch
                    {
                        // Any exception while reading the process counts as lost state.
                        stateLost = true;
                    }

                    if (exited)
                    {
                        StartFailed("The game closed before its window appeared. Check the installed files, then try again.");
                        yield break;
                    }
                    if (visible)
                    {
                        // Once the game window is up, the launcher closes itself.
                        Application.Quit();
                        yield break;
                    }
                    if (stateLost)
                    {
                        _updater.StartUnconfirmed();
                        yield break;
                    }
                    // Same one-time deadline check as before the process started; timedOut carries
                    // over so StartUnconfirmed isn't sent twice.
                    if (!timedOut && Time.realtimeSinceStartup >= deadline)
                    {
                        timedOut = true;
                        _updater.StartUnconfirmed();
                    }

                    yield return null;
                }
            }
        }
    }
}
