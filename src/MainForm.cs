/*
 * Builds and runs the KeyPress main window: the constructor loads the theme preference and the
 * config, lays out every control at fixed pixel bounds in BuildUi, fills them from the config,
 * then creates the input services and starts mapping if it is enabled. BuildUi assembles a top
 * bar, a sidebar (General and Activity cards plus the keys list) and a main panel (key detail,
 * Gestures card and Keyboard card), with custom scrollbars, a tray icon and the UI timers. Edits
 * to mappings are written to the in-memory config and then saved; a failed save puts the old state
 * back and rebuilds the keys view, and a successful one restarts the engine. Timers on the UI
 * thread drive input polling, device polling and gesture-save debouncing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace KeyPress {
    internal partial class MainForm : Form {
        // ---------------- Constants -----------------
        // Height of the dark title band of every card; a collapsed card is just this band.
        private const int CardTitleHeight = 40;
        // Cap on one recording; the timeout message says "20 s".
        private const int RecordLimitMs = 20000;
        /// <summary>
        /// Windows virtual-key codes for Escape and the left and right Windows keys, in the form
        /// GetAsyncKeyState takes them.
        /// </summary>
        private const int VK_ESCAPE = 0x1B;
        private const int VK_LWIN = 0x5B;
        private const int VK_RWIN = 0x5C;
        /// <summary>
        /// SystemParametersInfo action code that reads the client-area animation setting, queried
        /// through the wrapper below.
        /// </summary>
        private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

        // ---------------- Native calls -----------------
        // These calls exist only on Windows. Elsewhere no key is reported down and the query
        // fails, so OsReducedMotion keeps the animations on; DestroyIcon is called only there.
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short NativeGetAsyncKeyState(int vKey);

        /// <summary>
        /// SetLastError lets the failure code of this call be read afterwards with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
        private static extern bool NativeSystemParametersInfo(uint uiAction, uint uiParam, out int pvParam, uint fWinIni);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The native result is negative (high bit set) while the key is down; the 0 returned off
        /// Windows has no bits set at all.
        /// </summary>
        private static short GetAsyncKeyState(int vKey) {
            return Platform.IsWindows ? NativeGetAsyncKeyState(vKey) : (short)0;
        }

        /// <summary>
        /// An out parameter has to be assigned on every path, and when the &amp;&amp; below
        /// short-circuits the native call never assigns it, so it is zeroed first.
        /// </summary>
        private static bool SystemParametersInfo(uint uiAction, uint uiParam, out int pvParam, uint fWinIni) {
            pvParam = 0;
            // The && keeps the user32 import from being called at all on other platforms, so the
            // DLL is never looked up there.
            return Platform.IsWindows && NativeSystemParametersInfo(uiAction, uiParam, out pvParam, fWinIni);
        }

        // ---------------- Controls (created in BuildUi) -----------------
        private Toast _toast;
        private TopBarPanel _topbar;
        private StatusDot _led;
        /// <summary>
        /// Device name and status line in the top bar, plus the THEME caption beside the sun/moon
        /// toggle.
        /// </summary>
        private Label _devName, _devSub, _themeLab;
        private ThemeToggleButton _themeToggle;
        private Panel _topDiv;
        private ToolbarButton _btnSave, _btnRefresh;
        private SidebarPanel _sidebar;
        private FlatScrollPanel _main;
        /// <summary>
        /// Sidebar cards (General, Activity) and main-panel cards (Gestures, Keyboard); each draws
        /// a CardTitleHeight title band.
        /// </summary>
        private CardPanel _generalCard, _activityCard, _gestCard, _kbCard;
        private ChevronButton _generalToggle, _activityToggle;
        /// <summary>
        /// Rows of the General and Activity cards; the last row of a card turns its bottom divider
        /// off.
        /// </summary>
        private DividedRowPanel _detectRow, _kbRow, _holdTile, _dblTile, _mappingRow, _startWinRow, _activityFoot;
        private DividedRowPanel _gestRow1, _gestRow2, _gestRow3;
        private FlatButton _btnDetect, _kbPlus, _btnClear, _addKeyBtn, _removeBtn;
        private FlatButton _tapBrowse, _holdBrowse, _dblBrowse;
        private DropdownBox _devices, _tapDropdown, _holdDropdown, _dblDropdown;
        private RingGlyph _holdRing;
        private DoubleDotGlyph _dblGlyph;
        private StepperField _holdStepper, _dblStepper;
        private Label _holdLabel, _holdCaption, _dblLabel, _dblCaption;
        private SegmentedControl _mappingSeg, _startWinSeg;
        private Label _mappingLabel, _startWinLabel;
        private ActivityView _activityView;
        private Label _hKeys, _hint;
        private KeysGridView _keysView;
        private BigKeycap _bigKey;
        private Label _detailTitle, _detailSub, _testHint, _hGestures, _kbTarget;
        private GestureGlyph _g1Glyph, _g2Glyph, _g3Glyph;
        private Label _g1Label, _g2Label, _g3Label;
        private FramedInput _tapInput, _holdInput, _dblInput;
        /// <summary>
        /// One key-sequence builder per gesture, all hosted inside _kbCard and created hidden.
        /// </summary>
        private SendKeysBuilder _tapBuilder, _holdBuilder, _dblBuilder;
        private KeycapButton _tapRecord, _holdRecord, _dblRecord;
        /// <summary>
        /// Thin overlay scrollbars for _main and _sidebar, mirrored to the panels' own scroll
        /// positions.
        /// </summary>
        private FlatScrollBar _mainScroll, _sideScroll;
        /// <summary>
        /// Tray icon; closing the window hides it here instead of exiting unless _reallyExit is
        /// set.
        /// </summary>
        private NotifyIcon _tray;
        /// <summary>
        /// Tray "Dark mode" check item; it calls SetDark, as does the top bar's theme toggle.
        /// </summary>
        private ToolStripMenuItem _darkModeItem;

        // ---------------- Timers -----------------
        // BuildUi creates the live-test, gesture-save and record timers; the constructor the
        // poll timers; the recovery timers are created when first needed.
        private Timer _liveTestTimer, _gestureSaveTimer, _recordTimer;
        /// <summary>
        /// Created in the constructor: 10 ms input polling and 2 s device-list polling.
        /// </summary>
        private Timer _pollTimer, _devicePollTimer;
        private Timer _faultTimer, _observerFaultTimer, _watchdogTimer, _resumeTimer;

        // ---------------- Services -----------------
        private RawInputListener _raw;
        private ActionDispatcher _dispatcher;
        private GestureEngine _engine;
        private BlockHook _hook;
        /// <summary>
        /// Editor services passed to KeyEditForm when a key is edited.
        /// </summary>
        private IEditorServices _editor;
        private System.Threading.EventWaitHandle _activateEvent;
        /// <summary>
        /// Activation listener thread; started from HandleCreated only while this is still null.
        /// </summary>
        private System.Threading.Thread _activateThread;
        private UiCheckContext _uiCtx;

        // ---------------- State -----------------
        // -1: no recording. Any other value is the row being recorded.
        private int _recordingRow = -1;
        private int _swallowUntilTick;
        /// <summary>
        /// Tap is also what BuildUi selects as its final step.
        /// </summary>
        private Gesture _selectedGesture = Gesture.Tap;
        // Both cards are built expanded.
        private bool _generalExpanded = true;
        private bool _activityExpanded = true;
        private int _gestExtra;
        /// <summary>
        /// _scrollSync is a re-entry guard held while a custom scrollbar moves its panel, so the
        /// panel's Scroll event and builder LayoutChanged handlers skip their own work during that
        /// move.
        /// </summary>
        private bool _scrollSync, _inLayout;
        /// <summary>
        /// _hideTipShown makes the "still running" balloon appear only on the first close to the
        /// tray.
        /// </summary>
        private bool _dark, _reallyExit, _hideTipShown;
        private bool _loadingUi, _updatingGestureUi, _gestureSavePending, _configSaveWarned;
        private KeyMapping _pendingGestureMapping;
        private int _livePressStartTick, _lastReleaseTick;
        private bool _liveHeldFired;
        /// <summary>
        /// _deviceListSeen is the list the device poll compares against; the constructor seeds it
        /// with the first scan.
        /// </summary>
        private List<KeyboardDevice> _deviceList, _deviceListSeen;
        /// <summary>
        /// Read right after TryStartEngine to decide whether the watchdog has to start.
        /// </summary>
        private bool _engineStarted;
        private bool _pollFaultLogged;
        private int _pollFaultTick, _lastRawFaultLogTick;
        private int _observerRecoveryAttempts, _transientRecoveryAttempts;
        private bool _recoveringObserver, _recovering, _systemEventsHooked;
        // Self-test only.
        private readonly List<SendKeysBuilder> _interactBuilders = new List<SendKeysBuilder>();
        private int _deckKeyAddedCount;
        private string _deckLastAdded;

        // ---------------- Construction -----------------
        public MainForm() {
            // The theme comes first: BuildUi reads _dark and the palette while it creates the
            // controls, and ends with ApplyTheme.
            _dark = LoadDarkPreference();
            Palette.SetDark(_dark);

            // Every bound in BuildUi is in pixels at an 898x656 client area; 720x560 is the
            // smallest size the layout is made for.
            Text = "KeyPress";
            // None stops WinForms from rescaling the hand-placed pixel bounds for font or DPI
            // changes.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(898, 656);
            // MinimumSize is a window size, so SizeFromClientSize adds the border and title bar to
            // the 720x560 client area.
            MinimumSize = SizeFromClientSize(new Size(720, 560));

            // _config must exist before BuildUi's handlers can fire and before LoadConfigIntoUi
            // copies it into the controls.
            _config = Config.Load();
            BuildUi();
            // Reuses the icon BuildUi made for the tray, so this line depends on BuildUi having
            // run.
            Icon = _tray.Icon;
            // A recovered, failed or read-only load is told in the activity log.
            if (_config.LoadMessage != null) LogLine(_config.LoadMessage);
            // Runs before LoadConfigIntoUi, so the controls are filled from the values it leaves
            // in the config.
            NormalizeStoredLaunchValues();
            LoadConfigIntoUi();
            // A double-click on a key opens the full key editor.
            _keysView.DoubleClick += (s, e) => EditSelectedKey();

            // The input source, the action runner and the engine share one platform. The engine
            // must be created on this thread, which is the only one allowed to start it.
            _editor = new WindowsEditorServices();
            try {
                IActionPlatform platform = Platform.CreateActionPlatform();
                _raw = new RawInputListener();
                _raw.OnFault += OnRawFault;
                _raw.OnDevicesChanged += OnDevicesChanged;
                // DiagLog is a static event on both classes; both diagnostic streams end up in
                // OnHookDiag.
                RawInputListener.DiagLog += OnHookDiag;
                BlockHook.DiagLog += OnHookDiag;
                ActionRunner.StatusEvent += OnActionStatus;
                // The hook gets a lambda instead of the config object, so each call reads whatever
                // _config holds at that moment.
                _hook = new BlockHook(_raw, () => _config);
                _dispatcher = new ActionDispatcher(platform);
                // OnGestureFired is the callback the engine is given for fired gestures; a fresh
                // KeyboardInventory is passed in.
                _engine = new GestureEngine(_raw, _dispatcher, platform, new KeyboardInventory(), OnGestureFired);
                _engine.Faulted += OnEngineFaulted;
                _engine.StateChanged += OnEngineStateChanged;
            } catch (Exception ex) {
                // Without an engine the window still edits the settings; mapping stays off.
                _engine = null;
                LogLine("Input unavailable: " + ex.Message);
            }

            // Runs whether or not the services above were created, so the device dropdown is
            // filled either way.
            RefreshDevices(true);
            // The first device poll compares against this list instead of rescanning at once.
            _deviceListSeen = _deviceList;
            if (_config.Enabled) {
                TryStartEngine();
                // The watchdog is started only when mapping is enabled and the start attempt did
                // not set _engineStarted.
                if (!_engineStarted) StartWatchdog();
            }
            // Called after the start attempt so the enable controls reflect whether the engine
            // actually started.
            UpdateEnableUi();

            // Polling delivers the queued input and moves the input clock, which is what fires
            // holds and ends double-tap windows.
            _pollTimer = new Timer { Interval = 10 };
            _pollTimer.Tick += (s, e) => PollRawInput();
            _pollTimer.Start();
            // 2000 ms interval for checking whether keyboards were added or removed.
            _devicePollTimer = new Timer { Interval = 2000 };
            _devicePollTimer.Tick += (s, e) => PollDeviceList();
            _devicePollTimer.Start();

            HookSystemEvents();
            // The activation listener posts to the window, so it starts once the handle exists.
            HandleCreated += (s, e) => { if (_activateThread == null) StartActivateListener(); };
        }

        // Opens the key editor on the selected key and stores what it returns. A failed save
        // puts the old mapping back.
        private void EditSelectedKey() {
            // Null when no key is selected; nothing opens then.
            KeyMapping sel = _keysView.SelectedMapping;
            if (sel == null) return;
            // Writes any debounced gesture edit into the config first, so the editor starts from
            // the current mapping.
            FlushGestureSave();
            // The dialog gets the global hold and double-tap timings; the using block disposes it
            // on every path out.
            using (KeyEditForm f = new KeyEditForm(sel, false, _config.HoldMs, _config.DoubleTapMs, _editor)) {
                // Cancel, or OK without a result, leaves config, view and engine untouched.
                if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
                // If the selected mapping has left the list while the dialog was open, IndexOf
                // gives -1 and the edit is dropped.
                int i = _config.Mappings.IndexOf(sel);
                if (i < 0) return;
                // Replaced in place, so the key keeps its position in the list.
                _config.Mappings[i] = f.Result;
                if (!SaveConfig("edit-key")) {
                    // Puts the original object back so memory matches the saved config.
                    _config.Mappings[i] = sel;
                    RebuildKeysView();
                    LogLine(sel.KeyName + " not changed (save failed)");
                    return;
                }
                RebuildKeysView();
                // The engine is restarted only after a successful save, so it runs the edited
                // mapping.
                RestartEngine();
                LogLine(sel.KeyName + " edited");
            }
        }

        // The action type that gesture g's dropdown shows (self-test).
        private string Combo(Config config, Gesture g) {
            // The dropdown index is turned into an action type name by TypeForIndex.
            return TypeForIndex(GestureDropdown(g).SelectedIndex);
        }

        // ---------------- UI construction -----------------
        private void BuildUi() {
            // Paired with ResumeLayout(false) at the end so no layout pass runs while children are
            // still being added.
            SuspendLayout();
            _toast = new Toast();
            // The toast goes in first and is brought to the front once every other control exists.
            Controls.Add(_toast);

            // ===== Top bar (48) =====
            _topbar = new TopBarPanel { Name = "topbar", Bounds = new Rectangle(0, 0, 898, 48) };
            _led = new StatusDot { Name = "led", Bounds = new Rectangle(16, 18, 8, 8), DotColor = Palette.LedOff };
            _devName = new Label {
                Name = "devname", Bounds = new Rectangle(34, 6, 603, 16), Text = "Keyboard",
                Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Palette.Text
            };
            _devSub = new Label {
                Name = "devsub", Bounds = new Rectangle(34, 22, 603, 15), Text = "C0F4:01F5, listening",
                Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Palette.Text2
            };
            // THEME label + sun/moon pill toggle.
            _themeLab = new Label {
                Name = "theme_lab", AutoSize = false, Bounds = new Rectangle(0, 16, 48, 16),
                Text = "THEME",
                Font = Palette.Mono(10F, FontStyle.Bold),
                ForeColor = Palette.Text2,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _themeToggle = new ThemeToggleButton {
                Name = "theme_toggle"
            };
            // Width comes from the toggle's own preferred size; height 30 matches the toolbar
            // buttons.
            _themeToggle.Bounds = new Rectangle(0, 6, _themeToggle.GetPreferredSize(Size.Empty).Width, 30);
            _themeToggle.Mode = _dark ? ThemeMode.Dark : ThemeMode.Light;
            // Every mode change goes through SetDark, the same path the tray item uses.
            _themeToggle.ModeChanged += (s, e) => SetDark(_themeToggle.Mode == ThemeMode.Dark);

            _topDiv = new Panel {
                Name = "top_div", Bounds = new Rectangle(0, 9, 1, 30)
            };
            _btnSave = new ToolbarButton {
                Name = "btn_save", Bounds = new Rectangle(0, 6, 88, 30), Text = "Save"
            };
            // Pending gesture edits are flushed before saving; the toast and log line appear only
            // if SaveConfig succeeds.
            _btnSave.Click += (s, e) => {
                FlushGestureSave();
                if (!SaveConfig("manual")) return;
                if (_toast != null) _toast.Show("Settings saved", 1400);
                LogLine("Settings saved");
            };
            // Its bounds are reset when it is placed in the General card's detect row further
            // down.
            _btnDetect = new FlatButton { Name = "btn_detect", Bounds = new Rectangle(0, 6, 131, 30), Text = "Detect keyboard" };
            _btnDetect.Click += (s, e) => StartDetect();
            _btnRefresh = new ToolbarButton {
                Name = "btn_refresh", Bounds = new Rectangle(0, 6, 97, 30), Text = "Refresh",
                Icon = ToolbarIcon.Refresh
            };
            // Refresh and the constructor both rescan with the same true argument.
            _btnRefresh.Click += (s, e) => RefreshDevices(true);
            _topbar.Controls.Add(_led);
            _topbar.Controls.Add(_devName);
            _topbar.Controls.Add(_devSub);
            _topbar.Controls.Add(_themeLab);
            _topbar.Controls.Add(_themeToggle);
            _topbar.Controls.Add(_topDiv);
            _topbar.Controls.Add(_btnSave);
            _topbar.Controls.Add(_btnRefresh);

            // ===== Sidebar (0, 48, 264, 608) =====
            _sidebar = new SidebarPanel {
                Name = "sidebar", Bounds = new Rectangle(0, 48, 264, 608), AutoScroll = true
            };

            // --- General card ---
            _generalCard = new CardPanel {
                Name = "general_card", Bounds = new Rectangle(16, 16, 231, 372), TitleHeight = CardTitleHeight, TitleText = "General"
            };
            // Chevron toggle button (does not clip the header band, just sits in it)
            _generalToggle = new ChevronButton {
                Name = "general_toggle", Bounds = new Rectangle(195, 6, 28, 26), Expanded = true
            };
            // The chevron handles expanding and collapsing; _generalExpanded starts true to match
            // Expanded = true here.
            _generalToggle.Click += (s, e) => ToggleGeneral();
            _generalCard.Controls.Add(_generalToggle);

            // Detect keyboard row
            _detectRow = new DividedRowPanel {
                Name = "detect_row", Bounds = new Rectangle(1, 42, 229, 46)
            };
            _btnDetect.Bounds = new Rectangle(10, 8, 209, 30);
            _detectRow.Controls.Add(_btnDetect);

            // Keyboard dropdown row + add button
            _kbRow = new DividedRowPanel {
                Name = "kb_row", Bounds = new Rectangle(1, 88, 229, 52)
            };
            // Dropdown 10 + 173, a 6 px gap, then the 30 px plus button: 10 + 173 + 6 + 30 = 219,
            // leaving a 10 px right margin in the 229 row.
            _devices = new DropdownBox { Name = "kb_dropdown", Bounds = new Rectangle(10, 11, 173, 30) };
            _devices.SelectedIndexChanged += (s, e) => OnDeviceSelected();
            _kbPlus = new FlatButton { Name = "kb_plus", Bounds = new Rectangle(189, 11, 30, 30), Text = "+" };
            // The plus button starts the same detection as Detect keyboard.
            _kbPlus.Click += (s, e) => StartDetect();
            _kbRow.Controls.Add(_devices);
            _kbRow.Controls.Add(_kbPlus);

            // Hold after tile
            _holdTile = new DividedRowPanel {
                Name = "hold_tile", Bounds = new Rectangle(1, 140, 229, 84)
            };
            _holdRing = new RingGlyph {
                Name = "hold_ring", Bounds = new Rectangle(8, 14, 56, 56)
            };
            // Scrubbing the ring only sets the stepper value; the stepper's ValueChanged then
            // calls OnTimingChanged, so scrubbing and stepping share one path.
            _holdRing.ScrubChanged += (s, val) => {
                if (_holdStepper != null) _holdStepper.Value = val;
            };
            _holdLabel = new Label {
                Name = "hold_label", Bounds = new Rectangle(72, 12, 145, 16), Text = "Hold after",
                Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Palette.Text
            };
            // Hold threshold spans 100 to 2000 in steps of 50, e.g. 1950 plus one step gives 2000,
            // the top of the range.
            _holdStepper = new StepperField {
                Name = "hold_stepper", MinusName = "hold_minus", FieldName = "hold_field", PlusName = "hold_plus",
                Bounds = new Rectangle(72, 32, 145, 30), Minimum = 100, Maximum = 2000, Step = 50
            };
            _holdStepper.ValueChanged += (s, e) => OnTimingChanged();
            _holdCaption = new Label {
                Name = "hold_caption", Bounds = new Rectangle(72, 66, 145, 15), Text = "Fires at 2.0 s",
                Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Palette.Text2
            };
            _holdTile.Controls.Add(_holdRing);
            _holdTile.Controls.Add(_holdLabel);
            _holdTile.Controls.Add(_holdStepper);
            _holdTile.Controls.Add(_holdCaption);

            // Double tap window tile
            _dblTile = new DividedRowPanel {
                Name = "dbl_tile", Bounds = new Rectangle(1, 224, 229, 84)
            };
            _dblGlyph = new DoubleDotGlyph {
                Name = "dbl_glyph", Bounds = new Rectangle(8, 14, 56, 56)
            };
            _dblGlyph.ScrubChanged += (s, val) => {
                if (_dblStepper != null) _dblStepper.Value = val;
            };
            _dblLabel = new Label {
                Name = "dbl_label", Bounds = new Rectangle(72, 12, 145, 16), Text = "Double-tap window",
                Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Palette.Text
            };
            // Double-tap window spans 100 to 1000 in steps of 10.
            _dblStepper = new StepperField {
                Name = "dbl_stepper", Bounds = new Rectangle(72, 32, 145, 30),
                Minimum = 100, Maximum = 1000, Step = 10
            };
            _dblStepper.ValueChanged += (s, e) => OnTimingChanged();
            _dblCaption = new Label {
                Name = "dbl_caption", Bounds = new Rectangle(72, 66, 145, 15), Text = "Taps within 0.35 s",
                Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Palette.Text2
            };
            _dblTile.Controls.Add(_dblGlyph);
            _dblTile.Controls.Add(_dblLabel);
            _dblTile.Controls.Add(_dblStepper);
            _dblTile.Controls.Add(_dblCaption);

            // Hover animation: hovering either tile starts that tile's glyph
            // motion, leaving stops it. Animation is off when the OS asks for
            // reduced motion.
            Palette.ReducedMotion = OsReducedMotion();
            _holdRing.AnimateEnabled = !Palette.ReducedMotion;
            _dblGlyph.AnimateEnabled = !Palette.ReducedMotion;
            // Hover handlers sit on the tiles, not the glyphs, so the whole 229x84 tile area
            // triggers the motion.
            _holdTile.MouseEnter += (s, e) => _holdRing.TestTriggerHover();
            _dblTile.MouseEnter += (s, e) => _dblGlyph.TestTriggerHover();
            _holdTile.MouseLeave += (s, e) => _holdRing.TestStopHover();
            _dblTile.MouseLeave += (s, e) => _dblGlyph.TestStopHover();

            // Mapping row
            _mappingRow = new DividedRowPanel {
                Name = "mapping_row", Bounds = new Rectangle(1, 316, 229, 42)
            };
            _mappingLabel = new Label {
                Bounds = new Rectangle(10, 13, 120, 16), Text = "Mapping",
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Palette.Text
            };
            // Width is read after SetLabels; only the position and the 28 px height are fixed
            // here.
            _mappingSeg = new SegmentedControl { Name = "mapping_seg" };
            _mappingSeg.SetLabels("OFF", "ON");
            _mappingSeg.Bounds = new Rectangle(143, 7, _mappingSeg.Width, 28);
            // Switching the mapping segment goes to OnEnabledChanged.
            _mappingSeg.SelectedIndexChanged += (s, e) => OnEnabledChanged();
            _mappingRow.Controls.Add(_mappingLabel);
            _mappingRow.Controls.Add(_mappingSeg);

            // Start with Windows row
            _startWinRow = new DividedRowPanel {
                Name = "startwin_row", Bounds = new Rectangle(1, 358, 229, 42), DrawBottomDivider = false
            };
            _startWinLabel = new Label {
                Bounds = new Rectangle(10, 13, 125, 16), Text = "Start with Windows",
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Palette.Text
            };
            _startWinSeg = new SegmentedControl { Name = "startwin_seg" };
            _startWinSeg.SetLabels("OFF", "ON");
            _startWinSeg.Bounds = new Rectangle(143, 7, _startWinSeg.Width, 28);
            _startWinSeg.SelectedIndexChanged += (s, e) => OnRunAtStartChanged();
            _startWinRow.Controls.Add(_startWinLabel);
            _startWinRow.Controls.Add(_startWinSeg);

            _generalCard.Controls.Add(_detectRow);
            _generalCard.Controls.Add(_kbRow);
            _generalCard.Controls.Add(_holdTile);
            _generalCard.Controls.Add(_dblTile);
            _generalCard.Controls.Add(_mappingRow);
            _generalCard.Controls.Add(_startWinRow);
            // Brought to front so the rows added after it never draw over the chevron.
            _generalToggle.BringToFront();

            // --- Activity card ---
            _activityCard = new CardPanel {
                Name = "activity_card", Bounds = new Rectangle(16, 402, 215, 150), TitleHeight = CardTitleHeight, TitleText = "Activity"
            };
            _activityToggle = new ChevronButton {
                Name = "activity_toggle", Bounds = new Rectangle(180, 6, 28, 26), Expanded = true
            };
            _activityToggle.Click += (s, e) => ToggleActivity();
            _activityCard.Controls.Add(_activityToggle);
            // Log view under the 40 px title band, with the Clear footer below it.
            _activityView = new ActivityView { Name = "activity_view", Bounds = new Rectangle(1, 39, 213, 80) };
            _activityCard.Controls.Add(_activityView);
            _activityFoot = new DividedRowPanel {
                Name = "activity_foot", Bounds = new Rectangle(1, 115, 213, 34), DrawBottomDivider = false
            };
            _btnClear = new FlatButton {
                Name = "btn_clear", Bounds = new Rectangle(151, 4, 52, 26), Text = "Clear", IsSmall = true
            };
            // Clear empties only the on-screen activity view.
            _btnClear.Click += (s, e) => _activityView.Clear();
            _activityFoot.Controls.Add(_btnClear);
            _activityCard.Controls.Add(_activityFoot);

            // --- Keys list ---
            _hKeys = new Label {
                Name = "h_keys", Bounds = new Rectangle(16, 389, 231, 28), AutoSize = false, Text = "Keys",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Palette.Text
            };
            _addKeyBtn = new FlatButton {
                Name = "btn_addkey", Bounds = new Rectangle(162, 390, 85, 26), Text = "+ Add key", IsSmall = true, IsAccent = true
            };
            // Adding a key starts StartAddKey instead of opening the editor.
            _addKeyBtn.Click += (s, e) => StartAddKey();

            _keysView = new KeysGridView { Name = "keys_scroll", Bounds = new Rectangle(16, 423, 231, 150) };
            // The debounced edit of the old key is flushed before the detail panel switches to the
            // new one.
            _keysView.SelectedKeyChanged += (s, e) => { FlushGestureSave(); UpdateKeyDetail(); };
            _keysView.OrderChanged += (s, e) => {
                // Persist the dragged order. A failed save rolls the in-memory
                // order back so it never disagrees with the saved config.
                var snapshot = new List<KeyMapping>(_config.Mappings);
                _config.Mappings.Clear();
                // The config takes the order shown in the view, including the dragged key.
                foreach (KeyMapping m in _keysView.Mappings) _config.Mappings.Add(m);
                if (!SaveConfig("reorder")) {
                    _config.Mappings.Clear();
                    foreach (KeyMapping m in snapshot) _config.Mappings.Add(m);
                    // Rebuilding from the restored config moves the dragged key back in the view.
                    RebuildKeysView();
                } else {
                    // The engine has to be told the new order too.
                    RestartEngine();
                    KeyMapping sel = _keysView.SelectedMapping;
                    // SelectedIndex is zero-based, so index 0 is logged as "position 1".
                    if (sel != null) LogLine(sel.KeyName + " moved to position " + (_keysView.SelectedIndex + 1));
                }
            };

            _hint = new Label {
                Name = "hint", Bounds = new Rectangle(16, 579, 231, 15), Text = "Hold a key, then drag to rearrange.",
                Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = Palette.Text2
            };

            _sidebar.Controls.Add(_generalCard);
            _sidebar.Controls.Add(_activityCard);
            _sidebar.Controls.Add(_hKeys);
            _sidebar.Controls.Add(_addKeyBtn);
            _sidebar.Controls.Add(_keysView);
            _sidebar.Controls.Add(_hint);
            // The button lies inside the heading's bounds (x 162..247 within 16..247), so it is
            // raised above the label.
            _addKeyBtn.BringToFront();

            // ===== Main (264, 48, 634, 608) =====
            _main = new FlatScrollPanel {
                Name = "main", AutoScroll = true, Bounds = new Rectangle(264, 48, 634, 608)
            };

            // Big keycap (92x80)
            _bigKey = new BigKeycap {
                Name = "bigkey", Bounds = new Rectangle(22, 16, 92, 80)
            };
            // Mouse press and release on the keycap drive the timing test that _testHint
            // describes.
            _bigKey.TestPressStart += (s, e) => OnBigKeyPressStart();
            _bigKey.TestPressEnd += (s, e) => OnBigKeyPressEnd();

            _detailTitle = new Label {
                Name = "title", Bounds = new Rectangle(130, 23, 362, 29), Text = "End",
                Font = new Font("Segoe UI", 24F, FontStyle.Bold, GraphicsUnit.Pixel),
                AutoEllipsis = true, ForeColor = Palette.Text
            };
            _detailSub = new Label {
                Name = "subtitle", Bounds = new Rectangle(130, 53, 362, 15), Text = "3 of 3 gestures assigned",
                Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Pixel),
                AutoEllipsis = true, ForeColor = Palette.Text2
            };
            _testHint = new Label {
                Name = "testhint", Bounds = new Rectangle(130, 74, 362, 15),
                Text = "Press and hold this keycap with the mouse to test timing.",
                Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Pixel),
                AutoEllipsis = true, ForeColor = Palette.Text2
            };
            // Right edge 508 + 104 = 612, flush with the cards below (22 + 590).
            _removeBtn = new FlatButton {
                Name = "btn_remove", Bounds = new Rectangle(508, 41, 104, 30), Text = "Remove key",
                Backdrop = Palette.WindowBg
            };
            // Remove acts on the key selected in the keys list.
            _removeBtn.Click += (s, e) => RemoveSelected();

            // Gestures — heading (hidden at start) + card with three rows
            _hGestures = new Label {
                Name = "h_gestures", Bounds = new Rectangle(22, 120, 590, 26), Text = "Gestures",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Palette.Text,
                Visible = false
            };
            _gestCard = new CardPanel {
                Name = "gest_card", Bounds = new Rectangle(22, 154, 590, 142),
                TitleHeight = CardTitleHeight, TitleText = "Gestures"
            };

            // Keyboard card — hosts the per-gesture key sequence builders.
            _kbCard = new CardPanel {
                Name = "kb_card", Bounds = new Rectangle(22, 336, 590, 150),
                TitleHeight = CardTitleHeight, TitleText = "Keyboard"
            };
            // Sits in the Keyboard card's title band (y 8, height 22, within 40), its colour
            // blended 62% of the way from the band background toward the band text.
            _kbTarget = new Label {
                Name = "kb_target",
                AutoSize = false,
                Font = new Font("Segoe UI", 11.5F, FontStyle.Regular, GraphicsUnit.Pixel),
                ForeColor = Palette.Blend(Palette.HeaderBarBg, Palette.HeaderBarText, 0.62f),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Bounds = new Rectangle(92, 8, 286, 22)
            };
            _kbCard.Controls.Add(_kbTarget);

            // Action choices offered for every gesture
            string[] actionItems = new string[] { "None", "Open app", "Open URL", "Type text", "Send keys" };

            // Row 1: Tap
            _gestRow1 = new DividedRowPanel {
                Name = "gest_row1", Bounds = new Rectangle(1, 1, 588, 60)
            };
            _g1Glyph = new GestureGlyph {
                Name = "g1_glyph", Kind = GestureKind.Tap, Bounds = new Rectangle(18, 20, 20, 20)
            };
            _g1Label = new Label {
                Name = "g1_label", Bounds = new Rectangle(48, 14, 74, 32), Text = "Tap",
                Font = new Font("Segoe UI", 13.5F, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Palette.Text
            };
            // Dropdown ends at 236; the input starts at 244 and ends at 576, 12 px short of the
            // 588 row.
            _tapDropdown = new DropdownBox {
                Name = "g1_dropdown", Bounds = new Rectangle(130, 14, 106, 32)
            };
            _tapDropdown.SetItems(actionItems, 0);
            _tapDropdown.SelectedIndexChanged += (s, e) => OnGestureActionChanged(Gesture.Tap);
            _tapInput = new FramedInput {
                Name = "g1_input", Bounds = new Rectangle(244, 14, 332, 32)
            };
            _tapInput.TextChangedCustom += (s, e) => OnGestureInputTextChanged(Gesture.Tap);
            // Leaving the input saves at once instead of waiting for the 500 ms debounce.
            _tapInput.InnerTextBox.LostFocus += (s, e) => FlushGestureSave();
            // Shares the input's left edge and starts hidden.
            _tapBrowse = new FlatButton {
                Text = "Browse", IsSmall = false, Visible = false,
                Bounds = new Rectangle(244, 14, 66, 32)
            };
            _tapBrowse.Click += (s, e) => BrowseForApp(Gesture.Tap);
            _gestRow1.Controls.Add(_g1Glyph);
            _gestRow1.Controls.Add(_g1Label);
            _gestRow1.Controls.Add(_tapDropdown);
            _gestRow1.Controls.Add(_tapBrowse);
            _gestRow1.Controls.Add(_tapInput);

            // Row 2: Hold
            _gestRow2 = new DividedRowPanel {
                Name = "gest_row2", Bounds = new Rectangle(1, 61, 588, 60)
            };
            _g2Glyph = new GestureGlyph {
                Kind = GestureKind.Hold, Bounds = new Rectangle(18, 20, 20, 20)
            };
            _g2Label = new Label {
                Bounds = new Rectangle(48, 14, 74, 32), Text = "Hold",
                Font = new Font("Segoe UI", 13.5F, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Palette.Text
            };
            _holdDropdown = new DropdownBox {
                Bounds = new Rectangle(130, 14, 106, 32)
            };
            _holdDropdown.SetItems(actionItems, 0);
            _holdDropdown.SelectedIndexChanged += (s, e) => OnGestureActionChanged(Gesture.Hold);
            _holdInput = new FramedInput {
                Bounds = new Rectangle(244, 14, 332, 32)
            };
            _holdInput.TextChangedCustom += (s, e) => OnGestureInputTextChanged(Gesture.Hold);
            _holdInput.InnerTextBox.LostFocus += (s, e) => FlushGestureSave();
            _holdBrowse = new FlatButton {
                Text = "Browse", IsSmall = false, Visible = false,
                Bounds = new Rectangle(244, 14, 66, 32)
            };
            _holdBrowse.Click += (s, e) => BrowseForApp(Gesture.Hold);
            _gestRow2.Controls.Add(_g2Glyph);
            _gestRow2.Controls.Add(_g2Label);
            _gestRow2.Controls.Add(_holdDropdown);
            _gestRow2.Controls.Add(_holdBrowse);
            _gestRow2.Controls.Add(_holdInput);

            // Row 3: Double tap
            _gestRow3 = new DividedRowPanel {
                Name = "gest_row3", Bounds = new Rectangle(1, 121, 588, 60), DrawBottomDivider = false
            };
            _g3Glyph = new GestureGlyph {
                Kind = GestureKind.DoubleTap, Bounds = new Rectangle(18, 20, 20, 20)
            };
            _g3Label = new Label {
                Bounds = new Rectangle(48, 14, 74, 32), Text = "Double tap",
                Font = new Font("Segoe UI", 13.5F, FontStyle.Bold, GraphicsUnit.Pixel), ForeColor = Palette.Text
            };
            _dblDropdown = new DropdownBox {
                Bounds = new Rectangle(130, 14, 106, 32)
            };
            _dblDropdown.SetItems(actionItems, 0);
            _dblDropdown.SelectedIndexChanged += (s, e) => OnGestureActionChanged(Gesture.DoubleTap);
            _dblInput = new FramedInput {
                Bounds = new Rectangle(244, 14, 332, 32)
            };
            _dblInput.TextChangedCustom += (s, e) => OnGestureInputTextChanged(Gesture.DoubleTap);
            _dblInput.InnerTextBox.LostFocus += (s, e) => FlushGestureSave();
            _dblBrowse = new FlatButton {
                Text = "Browse", IsSmall = false, Visible = false,
                Bounds = new Rectangle(244, 14, 66, 32)
            };
            _dblBrowse.Click += (s, e) => BrowseForApp(Gesture.DoubleTap);
            _gestRow3.Controls.Add(_g3Glyph);
            _gestRow3.Controls.Add(_g3Label);
            _gestRow3.Controls.Add(_dblDropdown);
            _gestRow3.Controls.Add(_dblBrowse);
            _gestRow3.Controls.Add(_dblInput);

            _gestCard.Controls.Add(_gestRow1);
            _gestCard.Controls.Add(_gestRow2);
            _gestCard.Controls.Add(_gestRow3);

            // SendKeysBuilder instances live inside _kbCard, one per gesture.
            // Hosted mode turns off the builder's own card chrome — it is framed
            // by _kbCard instead. LayoutChanged re-runs the layout whenever a
            // builder's own rows settle.
            _tapBuilder = new SendKeysBuilder(_toast, LogLine) { Hosted = true, Visible = false };
            // A builder's produced value and its expand request are each routed with the gesture
            // it belongs to.
            _tapBuilder.ValueProduced += (s, e) => OnBuilderValueProduced(Gesture.Tap);
            _tapBuilder.RequestExpand += (s, e) => OnBuilderRequestExpand(Gesture.Tap);
            _kbCard.Controls.Add(_tapBuilder);
            _holdBuilder = new SendKeysBuilder(_toast, LogLine) { Hosted = true, Visible = false };
            _holdBuilder.ValueProduced += (s, e) => OnBuilderValueProduced(Gesture.Hold);
            _holdBuilder.RequestExpand += (s, e) => OnBuilderRequestExpand(Gesture.Hold);
            _kbCard.Controls.Add(_holdBuilder);
            _dblBuilder = new SendKeysBuilder(_toast, LogLine) { Hosted = true, Visible = false };
            _dblBuilder.ValueProduced += (s, e) => OnBuilderValueProduced(Gesture.DoubleTap);
            _dblBuilder.RequestExpand += (s, e) => OnBuilderRequestExpand(Gesture.DoubleTap);
            _kbCard.Controls.Add(_dblBuilder);

            // Skipped while a custom scrollbar is moving a panel, so a scroll cannot trigger a
            // nested relayout.
            _tapBuilder.LayoutChanged += (s, e) => { if (!_scrollSync) LayoutControls(); };
            _holdBuilder.LayoutChanged += (s, e) => { if (!_scrollSync) LayoutControls(); };
            _dblBuilder.LayoutChanged += (s, e) => { if (!_scrollSync) LayoutControls(); };

            // Clicking a gesture's row, entering its text input or focusing its
            // action dropdown makes that gesture the selected one.
            _gestRow1.MouseDown += (s, e) => SelectGesture(Gesture.Tap);
            _gestRow2.MouseDown += (s, e) => SelectGesture(Gesture.Hold);
            _gestRow3.MouseDown += (s, e) => SelectGesture(Gesture.DoubleTap);
            _tapInput.InnerTextBox.Enter += (s, e) => SelectGesture(Gesture.Tap);
            _holdInput.InnerTextBox.Enter += (s, e) => SelectGesture(Gesture.Hold);
            _dblInput.InnerTextBox.Enter += (s, e) => SelectGesture(Gesture.DoubleTap);
            _tapDropdown.GotFocus += (s, e) => SelectGesture(Gesture.Tap);
            _holdDropdown.GotFocus += (s, e) => SelectGesture(Gesture.Hold);
            _dblDropdown.GotFocus += (s, e) => SelectGesture(Gesture.DoubleTap);

            // Record button (sequence capture) — parented to each row, hidden
            // until the layout shows it.
            _tapRecord = new KeycapButton { IsSmall = false, Text = "Record", ShowDot = true, Visible = false,
                                            Bounds = new Rectangle(244, _tapInput.Top, 76, 32) };
            _tapRecord.Click += (s, e) => OnRecordClicked(Gesture.Tap);
            _gestRow1.Controls.Add(_tapRecord);
            _holdRecord = new KeycapButton { IsSmall = false, Text = "Record", ShowDot = true, Visible = false,
                                             Bounds = new Rectangle(244, _holdInput.Top, 76, 32) };
            _holdRecord.Click += (s, e) => OnRecordClicked(Gesture.Hold);
            _gestRow2.Controls.Add(_holdRecord);
            _dblRecord = new KeycapButton { IsSmall = false, Text = "Record", ShowDot = true, Visible = false,
                                            Bounds = new Rectangle(244, _dblInput.Top, 76, 32) };
            _dblRecord.Click += (s, e) => OnRecordClicked(Gesture.DoubleTap);
            _gestRow3.Controls.Add(_dblRecord);

            // Mini "Simulate" keycap attached inside each row's input, so
            // clicking it does not take focus away from the input.
            KeycapButton tapSim = new KeycapButton { IsSmall = true, Width = 74, Text = "Simulate" };
            tapSim.Click += (s, e) => {
                // SelectGesture runs first, so the selected gesture is this row's one whatever
                // happens next. If SimEnabled is false, nothing is sent and only a toast and a
                // log line appear. A null input falls through to the builder.
                SelectGesture(Gesture.Tap);
                FramedInput input = GestureInput(Gesture.Tap);
                if (input != null && !input.SimEnabled) {
                    if (_toast != null) _toast.Show("Nothing to simulate yet — type a value or record a sequence first.", 1800);
                    LogLine("Simulate skipped: nothing to simulate");
                } else if (_tapBuilder != null) {
                    _tapBuilder.SimulateInput();
                }
            };
            _tapInput.AttachSimButton(tapSim);
            KeycapButton holdSim = new KeycapButton { IsSmall = true, Width = 74, Text = "Simulate" };
            holdSim.Click += (s, e) => {
                SelectGesture(Gesture.Hold);
                FramedInput input = GestureInput(Gesture.Hold);
                if (input != null && !input.SimEnabled) {
                    if (_toast != null) _toast.Show("Nothing to simulate yet — type a value or record a sequence first.", 1800);
                    LogLine("Simulate skipped: nothing to simulate");
                } else if (_holdBuilder != null) {
                    _holdBuilder.SimulateInput();
                }
            };
            _holdInput.AttachSimButton(holdSim);
            KeycapButton dblSim = new KeycapButton { IsSmall = true, Width = 74, Text = "Simulate" };
            dblSim.Click += (s, e) => {
                SelectGesture(Gesture.DoubleTap);
                FramedInput input = GestureInput(Gesture.DoubleTap);
                if (input != null && !input.SimEnabled) {
                    if (_toast != null) _toast.Show("Nothing to simulate yet — type a value or record a sequence first.", 1800);
                    LogLine("Simulate skipped: nothing to simulate");
                } else if (_dblBuilder != null) {
                    _dblBuilder.SimulateInput();
                }
            };
            _dblInput.AttachSimButton(dblSim);

            // The remove button is raised above the other detail controls.
            _main.Controls.Add(_bigKey);
            _main.Controls.Add(_detailTitle);
            _main.Controls.Add(_detailSub);
            _main.Controls.Add(_testHint);
            _main.Controls.Add(_removeBtn);
            _removeBtn.BringToFront();
            _main.Controls.Add(_hGestures);
            _main.Controls.Add(_gestCard);
            _main.Controls.Add(_kbCard);

            // These bounds do not overlap, so the order of adding only sets z-order.
            Controls.Add(_main);
            Controls.Add(_sidebar);
            Controls.Add(_topbar);

            // Custom flat scrollbars overlaid on the two scrolling panels and
            // kept in sync with their scroll positions.
            _mainScroll = new FlatScrollBar { Width = 8, Visible = false };
            _sideScroll = new FlatScrollBar { Width = 8, Visible = false };
            _main.Controls.Add(_mainScroll);
            _sidebar.Controls.Add(_sideScroll);
            // The guard stops the panel's own Scroll handler from syncing mid-move; the bars are
            // synced once after it clears. AutoScrollPosition is set with a positive y and reads
            // back negative.
            _mainScroll.Scroll += (s, e) => { if (_scrollSync) return; _scrollSync = true; _main.AutoScrollPosition = new Point(0, e.NewValue); _scrollSync = false; SyncCustomScrollbars(); };
            _sideScroll.Scroll += (s, e) => { if (_scrollSync) return; _scrollSync = true; _sidebar.AutoScrollPosition = new Point(0, e.NewValue); _scrollSync = false; SyncCustomScrollbars(); };
            // A scroll made by wheel or keyboard on the panel updates the overlay bars.
            _main.Scroll += (s, e) => { if (!_scrollSync) SyncCustomScrollbars(); };
            _sidebar.Scroll += (s, e) => { if (!_scrollSync) SyncCustomScrollbars(); };
            Resize += OnFormResize;

            // KeyPreview routes keys to the Form first, ahead of any control's
            // own handling.
            KeyPreview = true;
            // With KeyPreview on, the form sees PreviewKeyDown and KeyDown before the focused
            // control handles them.
            PreviewKeyDown += OnPreviewKeyDown;
            KeyDown += OnFormKeyDown;

            // Runs once every control exists, since it positions all of them.
            LayoutControls();
            // The toast is raised after layout so it draws above the top bar, sidebar and main
            // panel.
            _toast.BringToFront();

            // Tray
            _tray = new NotifyIcon { Text = "KeyPress", Icon = MakeIcon() };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open KeyPress", null, (s, e) => ShowFromTray());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Pause / resume mapping", null, (s, e) => TogglePause());
            // CheckOnClick flips Checked before Click fires, so the handler passes the new state.
            _darkModeItem = new ToolStripMenuItem("Dark mode") { CheckOnClick = true, Checked = _dark };
            _darkModeItem.Click += (s, e) => SetDark(_darkModeItem.Checked);
            menu.Items.Add(_darkModeItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, (s, e) => ExitApp());
            _tray.ContextMenuStrip = menu;
            _tray.Visible = true;
            _tray.DoubleClick += (s, e) => ShowFromTray();
            // Left click opens the window; right click still shows the context menu.
            _tray.MouseClick += (s, mea) => { if (mea.Button == MouseButtons.Left) ShowFromTray(); };

            // Unless _reallyExit is set, closing is cancelled and the window only hides.
            Closing += (s, e) => {
                if (!_reallyExit) {
                    e.Cancel = true;
                    Hide();
                    if (!_hideTipShown) {
                        _hideTipShown = true;
                        _tray.ShowBalloonTip(4000, "KeyPress is still running",
                            "The window closed to the system tray. Click the icon to reopen.", ToolTipIcon.Info);
                    }
                }
            };

            // 20 ms tick for the live timing test; it is created here but not started.
            _liveTestTimer = new Timer { Interval = 20 };
            _liveTestTimer.Tick += OnLiveTestTimerTick;

            // 500 ms debounce for gesture edits so every keystroke doesn't save;
            // leaving an input flushes immediately.
            _gestureSaveTimer = new Timer { Interval = 500 };
            // Stopping first makes each burst of edits produce one save, 500 ms after the last
            // keystroke.
            _gestureSaveTimer.Tick += (s, e) => { _gestureSaveTimer.Stop(); FlushGestureSave(); };

            // Automatic cap on a single recording.
            _recordTimer = new Timer { Interval = RecordLimitMs };
            // Stopped first so the cancel runs once per recording; 20000 ms is the 20 s named in
            // the message.
            _recordTimer.Tick += (s, e) => { _recordTimer.Stop(); CancelRecording("Recording stopped (20 s limit)"); };

            // Applied after every control exists so each one gets the palette colours.
            ApplyTheme();
            // false skips the layout pass, since LayoutControls has already placed everything.
            ResumeLayout(false);
            // Last step, so the selected-row visuals are set on the finished UI.
            SelectGesture(Gesture.Tap);
        }
    }
}
