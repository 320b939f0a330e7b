using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace KeyPress
{
    internal partial class MainForm : Form
    {
        // ---- Devices ----

        // Puts the dropdown back on the configured keyboard after a rejected pick.
        private void RestoreConfiguredDeviceSelection()
        {
            int row = FindDeviceRow(_config.DevicePath, _config.DeviceVidPid, true);
            if (_devices != null) _devices.SelectIndexSilent(row);
            UpdateEnableUi();
        }

        // Catches dongle re-pairs and hot-plugs that no notification covers.
        private void PollDeviceList()
        {
            if (IsDisposed) return;
            try
            {
                List<KeyboardDevice> now = KeyboardDevices.List();
                if (now == null) return;

                // Order counts. The same paths in a different order are treated as a change, and
                // the comparison ignores case.
                bool changed = _deviceListSeen == null || now.Count != _deviceListSeen.Count;
                if (!changed)
                {
                    for (int i = 0; i < now.Count; i++)
                    {
                        if (!string.Equals(now[i].Path, _deviceListSeen[i].Path,
                                StringComparison.OrdinalIgnoreCase)) { changed = true; break; }
                    }
                }
                if (!changed) return;

                // The snapshot is stored before acting. If anything below throws, the same list is
                // not reprocessed on every poll.
                _deviceListSeen = now;

                // A stale snapshot makes the engine subscribe to a path that no longer
                // resolves; pick up the change first, then correct the engine.
                bool wasWatching = _engineStarted || (_engine != null && _engine.IsRunning);
                RefreshDevices(true);

                if (wasWatching && !SelectedDevicePresent())
                {
                    TryStopEngine();
                    UpdateEnableUi();
                    StartWatchdog();
                }
                else if (_config.Enabled && !_engineStarted && SelectedDevicePresent())
                {
                    TryStartEngine();
                    UpdateEnableUi();
                    if (!_engineStarted) StartWatchdog();
                }
            }
            catch
            {
                // Cosmetic watcher; never let it disturb the capture path.
            }
        }

        // Handler for dropdown selection.
        private void OnDeviceSelected()
        {
            int row = _devices.SelectedIndex;
            KeyboardDevice d =
                row >= 0 && _deviceList != null && row < _deviceList.Count ? _deviceList[row] : null;

            if (d == null || d.IsInternal || !d.IsSelectable)
            {
                LogLine("Device rejected: " + (d != null ? d.Display : "no selection"));
                RestoreConfiguredDeviceSelection();
                return;
            }
            SelectDevice(d);
        }

        // Persists the chosen keyboard and restarts the engine on it.
        private void SelectDevice(KeyboardDevice d)
        {
            if (d == null || d.IsInternal || !d.IsSelectable)
            {
                // Done here rather than trusted to callers, so rejection cannot depend on
                // which route reached us.
                LogLine("Device rejected: " + (d != null ? d.Display : "(none)"));
                RestoreConfiguredDeviceSelection();
                return;
            }
            // Config is written before the refresh and the restart, because both read the
            // selection from _config.
            _config.DevicePath = d.Path;
            _config.DeviceVidPid = d.VidPid;
            _config.DeviceName = d.Name;
            SaveConfig("device-select");
            RefreshDevices(true);
            // While paused the choice is still saved, but the engine is left stopped.
            if (_config.Enabled) RestartEngine();
            UpdateEnableUi();
            LogLine("Device selected, " + d.Display);
        }

        // The caught device path, or its VID/PID -- covers a dongle re-paired under a
        // new path.
        private KeyboardDevice ResolveDevice(IntPtr device)
        {
            string path = Native.GetDevicePath(device);
            if (path == null) return null;

            string vp = KeyboardDevices.ParseVidPid(path);
            // The exact path is matched against a fresh enumeration first. The VID/PID fallback
            // searches the cached _deviceList, and the first row with the same VID/PID wins when
            // several share it.
            foreach (KeyboardDevice x in KeyboardDevices.List())
            {
                if (string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)) return x;
            }
            if (vp != null && _deviceList != null)
            {
                foreach (KeyboardDevice x in _deviceList)
                {
                    if (string.Equals(x.VidPid, vp, StringComparison.OrdinalIgnoreCase)) return x;
                }
            }
            return null;
        }

        private bool IsDeviceSelected(KeyboardDevice d)
        {
            // When a concrete saved path exists, match it first and only fall back to VID/PID.
            if (!string.IsNullOrEmpty(_config.DevicePath) &&
                string.Equals(d.Path, _config.DevicePath, StringComparison.OrdinalIgnoreCase))
                return true;

            // A device with no VID/PID never matches, even when the saved VID/PID is also empty.
            if (!string.IsNullOrEmpty(_config.DeviceVidPid) &&
                !string.IsNullOrEmpty(d.VidPid) &&
                string.Equals(d.VidPid, _config.DeviceVidPid, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        private KeyboardDevice CurrentSelectedDevice()
        {
            if (_deviceList == null) return null;
            // With nothing saved, no device counts as selected. An empty VID/PID never acts as a
            // wildcard.
            if (string.IsNullOrEmpty(_config.DevicePath) &&
                string.IsNullOrEmpty(_config.DeviceVidPid)) return null;

            // The saved path wins over an identical keyboard listed before it; only then does the
            // VID/PID fallback below apply.
            int row = FindDeviceRow(_config.DevicePath, null, true);
            if (row >= 0) return _deviceList[row];

            foreach (KeyboardDevice d in _deviceList)
            {
                // Only selectable rows qualify as the saved keyboard.
                if (IsSelectableDeviceRow(d) && IsDeviceSelected(d)) return d;
            }
            return null;
        }

        // True only when the saved keyboard is attached right now, so the watchdog and the
        // device-change handler agree on when the engine should be running.
        private bool SelectedDevicePresent()
        {
            return CurrentSelectedDevice() != null;
        }

        private void UpdateEnableUi()
        {
            // When an engine exists, its IsRunning decides the LED and status. The flag is only
            // the fallback when there is none.
            bool watching = _engine != null ? _engine.IsRunning : _engineStarted;

            _led.DotColor = watching ? Palette.LedOn : Palette.LedOff;

            KeyboardDevice selected = CurrentSelectedDevice();
            if (selected != null)
            {
                _devName.Text = selected.Name;
                if (watching)     _devSub.Text = selected.VidPid + ", listening";
                else if (_config.Enabled) _devSub.Text = selected.VidPid + ", waiting";
                else              _devSub.Text = selected.VidPid + ", paused";
                return;
            }

            // Saved keyboard is not connected right now.
            bool hadKeyboard =
                !string.IsNullOrEmpty(_config.DeviceName) ||
                !string.IsNullOrEmpty(_config.DevicePath);

            if (hadKeyboard)
            {
                _devName.Text = string.IsNullOrEmpty(_config.DeviceName)
                    ? "Keyboard" : _config.DeviceName;
                _devSub.Text = _config.Enabled ? "not connected - waiting" : "not connected";
            }
            else
            {
                _devName.Text = "No keyboard selected";
                _devSub.Text = "Choose an external keyboard to start";
            }
        }

        private void TryStartEngine()
        {
            if (_engine == null) return;
            // Only trust the started flag when the engine really is running.
            if (_engineStarted && _engine.IsRunning) return;

            // Attach to the keyboard the user picked, not to whatever matching keyboards are
            // plugged in - one mapping governs one specific keyboard.
            KeyboardDevice dev = CurrentSelectedDevice();
            // Disconnected selection: the watchdog brings the engine up when the keyboard appears.
            if (dev == null) { _engineStarted = false; return; }
            // Start may return false without throwing. Callers then see _engineStarted false and
            // hand retries to the watchdog.
            try { _engineStarted = _engine.Start(_config, dev); LogLine(_engineStarted ? "Engine started" : "Engine start rejected"); }
            catch (Exception ex) { _engineStarted = false; LogLine("Start engine failed: " + ex.Message); }
        }

        private void TryStopEngine()
        {
            if (_engine == null) { _engineStarted = false; return; }
            // Nothing to stop.
            if (!_engineStarted && !_engine.IsRunning) return;
            try { _engine.Stop(); }
            catch { }
            // The flag is cleared even when Stop throws, so later starts are not skipped.
            _engineStarted = false;
        }

        private void RestartEngine()
        {
            if (!_config.Enabled) return;               // paused: keep the mapping inert
            TryStopEngine();
            TryStartEngine();
            // Reconnected keyboard has not appeared yet: watching goes on, mapping waits.
            if (_config.Enabled && !_engineStarted) StartWatchdog();
        }

        // Polls the raw input listener; failures are logged with a rate limit.
        private void PollRawInput()
        {
            if (IsDisposed) return;
            try
            {
                if (_raw != null)
                {
                    _raw.Poll();
                }
                _pollFaultLogged = false;
            }
            catch (Exception ex)
            {
                // Log the first failure, then at most once every 30 seconds.
                int tick = Environment.TickCount;
                // Environment.TickCount wraps to negative after about 24.9 days of uptime. The
                // unchecked difference still gives the elapsed milliseconds across the wrap, so
                // the 30000 ms (30 s) gap holds. A single successful poll clears _pollFaultLogged,
                // so the next failure after it is logged at once.
                if (!_pollFaultLogged || unchecked(tick - _pollFaultTick) >= 30000)
                {
                    _pollFaultLogged = true;
                    _pollFaultTick = tick;
                    try { LogLine("Raw input poll failed: " + ex.Message); } catch { }
                }
            }
        }

        // The keyboard-device set changed. Marshal to the UI thread and rescan the list,
        // then reconcile the engine in one place.
        private void OnDevicesChanged()
        {
            PostToUi(delegate
            {
                if (IsDisposed) return;
                LogLine("Keyboard device list changed");

                bool wasWatching = _engineStarted
                    || (_engine != null && _engine.IsRunning);

                RefreshDevices(true);
                _deviceListSeen = _deviceList;   // already handled; keep the poller quiet

                if (wasWatching && !SelectedDevicePresent())
                {
                    // The keyboard in use just disconnected: stop the hook rather than
                    // capture from nothing, and hand control to the watchdog.
                    TryStopEngine();
                    UpdateEnableUi();
                    StartWatchdog();
                    LogLine("Selected keyboard disconnected - mapping stopped");
                    return;
                }

                if (_config.Enabled && !_engineStarted && SelectedDevicePresent())
                {
                    // A keyboard just connected while watching is on; bring the mapping
                    // up now instead of waiting for the next watchdog tick.
                    TryStartEngine();
                    UpdateEnableUi();
                    if (!_engineStarted)
                    {
                        StartWatchdog();
                    }
                }
                else
                {
                    UpdateEnableUi();
                }
            });
        }

        // The raw input listener reported a failure. Schedule recovery off the faulting thread.
        private void OnRawFault(string msg)
        {
            PostToUi(delegate
            {
                if (IsDisposed) return;
                // Our own dispose/re-subscribe - not a fault.
                if (msg == "input-reregistered" || msg == "input-source-disposed") return;

                if (msg == "input-devices-changed")
                {
                    // A device-list change goes to recovery without logging or rate limiting. The
                    // device handler logs it separately.
                    MaybeScheduleObserverRecovery();
                    return;
                }
                // Rate-limit the log to once per 5s so a retry storm does not flood it.
                int nowTick = Environment.TickCount;
                // A tick of 0 doubles as "never logged". The unchecked difference keeps the 5000
                // ms gap correct when TickCount wraps.
                if (_lastRawFaultLogTick == 0 || unchecked(nowTick - _lastRawFaultLogTick) >= 5000)
                {
                    _lastRawFaultLogTick = nowTick;
                    LogLine("Raw input fault: " + msg);
                }
                MaybeScheduleObserverRecovery();
            });
        }

        private void MaybeScheduleObserverRecovery()
        {
            if (IsDisposed) return;
            // Only the listener is repaired here. While the engine runs, its own fault path covers
            // it.
            if (_engineStarted || (_engine != null && _engine.IsRunning)) return;
            if (_observerRecoveryAttempts >= 3)
            {
                // Backstop-only: the watchdog owns slow retries from here.
                if (_observerFaultTimer != null) _observerFaultTimer.Stop();
                return;
            }

            if (_observerFaultTimer == null)
            {
                _observerFaultTimer = new System.Windows.Forms.Timer();
                _observerFaultTimer.Interval = 500;
                _observerFaultTimer.Tick += delegate { ObserverRecover(); };
            }
            // Debounce burst faults into one observer re-registration attempt.
            if (!_observerFaultTimer.Enabled) _observerFaultTimer.Start();
        }

        private void ObserverRecover()
        {
            if (_observerFaultTimer != null) _observerFaultTimer.Stop();
            if (IsDisposed) return;
            if (_engineStarted || (_engine != null && _engine.IsRunning)) return;
            // The full recovery pass also re-registers raw input, so running both at once would
            // re-subscribe twice.
            if (_recoveringObserver || _recovering) return;

            _recoveringObserver = true;
            try
            {
                // Re-subscribe the raw input listener alone; the engine is left untouched.
                try
                {
                    if (_raw != null) _raw.ReRegister();
                    // A ReRegister that throws skips this increment and does not count toward the
                    // three attempts. The counter is reset only when OnEngineStateChanged sees the
                    // engine running.
                    _observerRecoveryAttempts++;
                    if (_observerRecoveryAttempts >= 3)
                        LogLine("Observer recovery give-up after " + _observerRecoveryAttempts + " attempts");
                }
                catch (Exception ex) { LogLine("Re-register raw input failed: " + ex.Message); }
            }
            finally
            {
                _recoveringObserver = false;
            }
            UpdateEnableUi();
        }

        private void OnEngineFaulted(string code)
        {
            PostToUi(delegate
            {
                if (IsDisposed) return;

                // A stale callback can land after we already restarted. Never let it clear
                // _engineStarted for a healthy instance.
                if (_engine != null && _engine.IsRunning)
                {
                    // The engine's live state wins over the fault code. Any recovery already
                    // scheduled or done stands.
                    _engineStarted = true;
                    UpdateEnableUi();
                    return;
                }

                _engineStarted = false;
                LogLine("Engine fault: " + code);
                UpdateEnableUi();

                // A deliberate pause must not trigger recovery.
                if (!_config.Enabled) return;

                // Permanent faults are not healed by restarting; the user must change settings.
                if (IsPermanentEngineFault(code))
                {
                    // Cleared so that once settings are corrected, a later transient fault gets
                    // the full budget of three.
                    _transientRecoveryAttempts = 0;
                    LogLine("Recovery skipped (permanent): " + code);
                    StartWatchdog();
                    return;
                }

                if (_transientRecoveryAttempts >= 3)
                {
                    // Budget spent: the watchdog owns retrying on its multi-second cadence.
                    LogLine("Recovery give-up after " + _transientRecoveryAttempts +
                            " attempts: " + code);
                    StartWatchdog();
                    return;
                }

                // The budget is counted per fault signal, not per recovery pass. Three signals
                // inside the 800 ms debounce use the whole budget for one pass.
                _transientRecoveryAttempts++;
                ScheduleFaultRecovery();
            });
        }

        // The engine changed state on its own. Reconcile the toolbar with the truth.
        private void OnEngineStateChanged(string state)
        {
            PostToUi(delegate
            {
                if (IsDisposed) return;

                if (_engine != null) _engineStarted = _engine.IsRunning;
                if (_engineStarted)
                {
                    // Only reset on a real transition up.
                    _transientRecoveryAttempts = 0;
                    _observerRecoveryAttempts = 0;
                }
                UpdateEnableUi();
            });
        }

        private static bool IsPermanentEngineFault(string code)
        {
            return code == "engine-binding-invalid"
                || code == "engine-binding-unavailable"
                || code == "engine-config-invalid"
                || code == "engine-held-invalid";
        }

        // Debounce bursts of fault signals into one recovery pass.
        private void ScheduleFaultRecovery()
        {
            if (IsDisposed) return;
            if (_faultTimer == null)
            {
                _faultTimer = new System.Windows.Forms.Timer();
                _faultTimer.Interval = 800;
                _faultTimer.Tick += delegate { RecoverFromFault(); };
            }
            // Stop then Start restarts the countdown, so recovery runs 800 ms after the last fault
            // in a burst, not the first.
            _faultTimer.Stop();
            _faultTimer.Start();
        }

        // Stop the hook, re-register raw input, and bring the engine back if there is a
        // keyboard to watch. If the keyboard is not there yet, keep the watchdog polling.
        private void RecoverFromFault()
        {
            if (_faultTimer != null) _faultTimer.Stop();
            if (IsDisposed) return;                 // posted recovery may arrive after dispose
            // This guard also makes ObserverRecover skip, so a pass never overlaps an observer
            // re-registration.
            if (_recovering) return;
            _recovering = true;
            try
            {
                TryStopEngine();

                try { if (_raw != null) _raw.ReRegister(); }
                catch (Exception ex) { LogLine("Re-register raw input failed: " + ex.Message); }

                if (_config.Enabled)
                {
                    TryStartEngine();
                    if (!_engineStarted) StartWatchdog();
                }
            }
            finally
            {
                _recovering = false;
            }
            UpdateEnableUi();
        }

        // ---- Keyboard-disconnect watchdog ----
        // One place owns the question "is the keyboard back?" so the device-change
        // notification and a missed one cannot both have to get it right.

        private void StartWatchdog()
        {
            if (_watchdogTimer == null)
            {
                _watchdogTimer = new System.Windows.Forms.Timer();
                _watchdogTimer.Interval = 3000;
                _watchdogTimer.Tick += delegate { WatchdogTick(); };
            }
            // A running timer is left alone, so repeated calls keep the 3 s cadence instead of
            // resetting it.
            if (!_watchdogTimer.Enabled) _watchdogTimer.Start();
        }

        private void StopWatchdog()
        {
            if (_watchdogTimer != null) _watchdogTimer.Stop();
        }

        private void WatchdogTick()
        {
            // The watchdog stops itself when paused, disposed or running, so callers may start it
            // whenever the engine could still be down.
            if (IsDisposed || !_config.Enabled || _engineStarted) { StopWatchdog(); return; }

            // Each tick rescans devices, so a keyboard that arrived without any notification is
            // still found within about 3 s.
            RefreshDevices(true);

            if (SelectedDevicePresent())
            {
                TryStartEngine();
                UpdateEnableUi();
                if (_engineStarted)
                {
                    StopWatchdog();
                    LogLine("Selected keyboard appeared - mapping started");
                }
            }
        }

        // ---- Sleep / screen-lock recovery ----

        private void HookSystemEvents()
        {
            try
            {
                SystemEvents.SessionSwitch += OnSessionSwitch;
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
                // Only this flag gates unhooking. It is set once both subscriptions have been
                // added.
                _systemEventsHooked = true;
            }
            catch
            {
                // Recovery here is best-effort, never fatal.
            }
        }

        private void UnhookSystemEvents()
        {
            if (!_systemEventsHooked) return;
            try { SystemEvents.SessionSwitch -= OnSessionSwitch; } catch { }
            try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
            _systemEventsHooked = false;
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                // SystemEvents raises these events on its own thread, so the work is marshalled to
                // the UI thread.
                PostToUi(delegate { HandleResumeOrUnlock("session unlock"); });
            }
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                PostToUi(delegate { HandleResumeOrUnlock("power resume"); });
            }
        }

        // Re-acquire raw input and, after a short settle delay, bring the engine back up.
        private void HandleResumeOrUnlock(string why)
        {
            if (IsDisposed) return;
            LogLine("Recovering after " + why + "...");

            // Raw input is re-acquired and the path cache cleared right away. The engine start
            // waits for the timer, after devices settle.
            try { if (_raw != null) _raw.ReRegister(); } catch { }
            // Cached device paths may be stale after sleep or unlock.
            try { BlockHook.ClearDevicePathCache(); } catch { }

            if (_config.Enabled)
            {
                StartResumeTimer();
            }
        }

        // Give USB a moment to enumerate before re-starting the engine.
        private void StartResumeTimer()
        {
            if (_resumeTimer == null)
            {
                _resumeTimer = new System.Windows.Forms.Timer();
                _resumeTimer.Interval = 800;
                _resumeTimer.Tick += delegate
                {
                    // The timer is one-shot; it is stopped before any work so a slow start cannot
                    // tick again.
                    _resumeTimer.Stop();
                    if (IsDisposed) return;
                    if (_config.Enabled && !_engineStarted)
                    {
                        RefreshDevices(true);
                        TryStartEngine();
                        UpdateEnableUi();
                        if (!_engineStarted) StartWatchdog();
                    }
                };
            }
            // Restarting the timer collapses a resume followed by an unlock into one start, 800 ms
            // after the last.
            _resumeTimer.Stop();
            _resumeTimer.Start();
        }

        private void OnGestureFired(int keyId, Gesture g, string summary)
        {
            if (IsDisposed) return;
            PostToUi(delegate
            {
                LogLine(summary);
            });
        }

        // Per-action execution lines, indented under the firing line.
        private void OnActionStatus(string s)
        {
            if (IsDisposed) return;
            PostToUi(delegate { LogLine("  " + s); });
        }

        // Detailed hook-thread diagnostics.
        private void OnHookDiag(string s)
        {
            if (IsDisposed) return;
            PostToUi(delegate { LogLine("[diag] " + s); });
        }

        // Logs go into the in-app Activity pane when it is up, and always to the file.
        // A failed UI append never blocks the file log.
        private void LogLine(string s)
        {
            if (_activityView != null)
            {
                try { _activityView.AddLog(s); } catch { }
            }
            try
            {
                // Trim and append share one lock, so a trim never interleaves with another
                // thread's append.
                lock (_fileLogLock)
                {
                    // Keep the diag log bounded.
                    string logPath = AppPaths.LogFile;
                    string ldir = Path.GetDirectoryName(logPath);
                    if (!string.IsNullOrEmpty(ldir) && !Directory.Exists(ldir)) Directory.CreateDirectory(ldir);
                    FileInfo lfi = new FileInfo(logPath);
                    // Once the file passes 256 KiB, only its last 96 KiB is kept. A 300 KiB log
                    // shrinks to 96 KiB and then grows again.
                    if (lfi.Exists && lfi.Length > 256L * 1024L)
                    {
                        byte[] all = File.ReadAllBytes(logPath);
                        File.WriteAllBytes(logPath, TailBytes(all, 96 * 1024));
                    }
                    // Timestamps are local time.
                    File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n");
                }
            }
            catch { }
        }

        private static byte[] TailBytes(byte[] source, int keep)
        {
            // A short array is returned as is, not copied. Null becomes an empty array.
            if (source == null || source.Length <= keep) return source ?? new byte[0];
            byte[] t = new byte[keep];
            Array.Copy(source, source.Length - keep, t, 0, keep);
            return t;
        }

        // Marshal a UI update from a worker thread. Bails before invoking anything if the
        // form is gone. Async BeginInvoke is used so the worker never blocks on the UI thread.
        private void PostToUi(Action a)
        {
            if (IsDisposed) return;
            try
            {
                // With no handle and no UI thread to run on, the action is dropped.
                if (!IsHandleCreated)
                {
                    // No handle yet: run inline only when already on the UI thread.
                    if (!InvokeRequired) a();
                    return;
                }
                BeginInvoke((Delegate)a);
            }
            catch { }
        }

        // ---- Theme ----

        private static bool IsSystemDarkTheme()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    if (k == null) return false;
                    object v = k.GetValue("AppsUseLightTheme");
                    if (v == null) return false;
                    // A missing key or value counts as light.
                    return Convert.ToInt32(v) == 0;   // 0 = dark, 1 = light
                }
            }
            catch { return false; }
        }

        public void SetDark(bool dark)
        {
            _dark = dark;
            Palette.SetDark(_dark);
            ApplyTheme();
            if (_darkModeItem != null) _darkModeItem.Checked = _dark;
            if (_themeToggle != null) _themeToggle.SetModeSilent(
                _dark ? ThemeMode.Dark : ThemeMode.Light);
            // Every toggle is persisted, so from then on the explicit choice overrides the system
            // theme.
            SaveDarkPreference(_dark);
            LogLine("Theme: " + (_dark ? "dark" : "light"));
        }

        private static bool LoadDarkPreference()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\KeyPress"))
                {
                    if (k != null)
                    {
                        object v = k.GetValue("DarkMode");
                        // Only a DWORD counts as a saved choice. Anything else falls back to the
                        // system theme.
                        if (v is int) return ((int)v) != 0;
                    }
                }
            }
            catch { }
            return IsSystemDarkTheme();
        }

        private static void SaveDarkPreference(bool dark)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\KeyPress"))
                {
                    if (k != null) k.SetValue("DarkMode", dark ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        // ---- Expand/collapse ----

        private void ToggleGeneral()
        {
            _generalExpanded = !_generalExpanded;
            if (_generalToggle != null) _generalToggle.Expanded = _generalExpanded;
            if (_detectRow != null) _detectRow.Visible = _generalExpanded;
            if (_kbRow != null) _kbRow.Visible = _generalExpanded;
            if (_holdTile != null) _holdTile.Visible = _generalExpanded;
            if (_dblTile != null) _dblTile.Visible = _generalExpanded;
            if (_mappingRow != null) _mappingRow.Visible = _generalExpanded;
            if (_startWinRow != null) _startWinRow.Visible = _generalExpanded;
            // Layout runs after the visibility changes, so hidden rows take no space.
            LayoutControls();
        }

        private void ToggleActivity()
        {
            _activityExpanded = !_activityExpanded;
            if (_activityView != null) _activityView.Visible = _activityExpanded;
            if (_activityFoot != null) _activityFoot.Visible = _activityExpanded;
            if (_activityToggle != null) _activityToggle.Expanded = _activityExpanded;
            LayoutControls();
        }

        // ---- Theme application ----

        private void ApplyTheme()
        {
            BackColor = Palette.WindowBg;
            ForeColor = Palette.Text;

            _topbar.BackColor = Palette.WindowBg;
            _sidebar.BackColor = Palette.WindowBg;
            _main.BackColor = Palette.WindowBg;

            _devName.ForeColor = Palette.Text;
            _devSub.ForeColor = Palette.Text2;
            _themeLab.ForeColor = Palette.Text2;

            _holdLabel.ForeColor = Palette.Text;
            _holdCaption.ForeColor = Palette.Text2;
            _dblLabel.ForeColor = Palette.Text;
            _dblCaption.ForeColor = Palette.Text2;
            _mappingLabel.ForeColor = Palette.Text;
            _startWinLabel.ForeColor = Palette.Text;
            if (_generalToggle != null) _generalToggle.Invalidate();

            _hKeys.ForeColor = Palette.Text;
            _hint.ForeColor = Palette.Text2;

            _detailTitle.ForeColor = Palette.Text;
            _detailSub.ForeColor = Palette.Text2;
            _testHint.ForeColor = Palette.Text2;

            _hGestures.ForeColor = Palette.Text;

            _g1Label.ForeColor = Palette.Text;
            _g2Label.ForeColor = Palette.Text;
            _g3Label.ForeColor = Palette.Text;

            // A 0.62 blend between header background and header text gives a tone between the two.
            _kbTarget.ForeColor = Palette.Blend(Palette.HeaderBarBg, Palette.HeaderBarText, 0.62f);

            _holdStepper.ApplyThemeColors();
            _dblStepper.ApplyThemeColors();
            _tapInput.ApplyThemeColors();
            _holdInput.ApplyThemeColors();
            _dblInput.ApplyThemeColors();

            if (_removeBtn != null) { _removeBtn.Backdrop = Palette.WindowBg; _removeBtn.Invalidate(); }
            if (_tapBuilder != null) _tapBuilder.ApplyThemeColors();
            if (_holdBuilder != null) _holdBuilder.ApplyThemeColors();
            if (_dblBuilder != null) _dblBuilder.ApplyThemeColors();

            if (_keysView != null) _keysView.Invalidate();
            if (_bigKey != null) _bigKey.Invalidate();

            if (_activityView != null) _activityView.Invalidate();
            if (_generalCard != null) _generalCard.Invalidate();
            if (_gestCard != null) _gestCard.Invalidate();
            if (_activityCard != null) _activityCard.Invalidate();
            if (_themeToggle != null) _themeToggle.Invalidate();
            if (_btnSave != null) _btnSave.Invalidate();
            if (_btnRefresh != null) _btnRefresh.Invalidate();
            if (_btnDetect != null) _btnDetect.Invalidate();
            if (_mappingSeg != null) _mappingSeg.Invalidate();
            if (_startWinSeg != null) _startWinSeg.Invalidate();
            if (_mainScroll != null) _mainScroll.Invalidate();
            if (_sideScroll != null) _sideScroll.Invalidate();

            // Passing true also repaints child controls that have no explicit Invalidate above.
            Invalidate(true);
        }

        // ---- Keyboard shortcuts ----

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true consumes the key, so F10 does not also take its usual menu-activation
            // role.
            if (keyData == Keys.F11 || keyData == Keys.F10)
            {
                SetDark(!_dark);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---- Icon + single-instance + tray ----

        private static Icon MakeIcon()
        {
            try
            {
                using (Bitmap bmp = new Bitmap(32, 32))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.FromArgb(79, 70, 229));
                        using (Font f = new Font("Segoe UI", 16, FontStyle.Bold))
                        {
                            // System brush: shared, must not be disposed.
                            Brush b = Brushes.White;
                            SizeF sz = g.MeasureString("K", f);
                            g.DrawString("K", f, b, (32 - sz.Width) / 2, (32 - sz.Height) / 2 - 1);
                        }
                    }
                    // Icon.FromHandle only wraps the HICON from GetHicon and never frees it, so the
                    // icon returned is a clone that owns its own copy, and the HICON is destroyed.
                    IntPtr h = bmp.GetHicon();
                    Icon icon = (Icon)Icon.FromHandle(h).Clone();
                    if (Platform.IsWindows) DestroyIcon(h);
                    return icon;
                }
            }
            catch { return SystemIcons.Application; }
        }

        private void StartActivateListener()
        {
            try
            {
                // The named, auto-reset event is shared across processes. Each Set from another
                // process wakes this wait once, and the name must match the signalling side.
                _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "KeyPress.Activate");
                _activateThread = new Thread(ActivateLoop);
                _activateThread.IsBackground = true;
                _activateThread.Name = "activate";
                _activateThread.Start();
            }
            catch { }
        }

        private void ActivateLoop()
        {
            try
            {
                // WaitOne blocks until signalled. The loop ends on disposal or on any exception,
                // such as BeginInvoke after the handle is gone.
                while (_activateEvent.WaitOne())
                {
                    if (IsDisposed) break;
                    BeginInvoke((Action)delegate { ShowFromTray(); });
                }
            }
            catch { }
        }

        private void ShowFromTray()
        {
            // Show is what returns a tray (or never-shown) window to the screen;
            // Activate alone leaves it there.
            Show();
            // The state is restored after Show, so a window minimized before hiding comes back at
            // normal size.
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void TogglePause()
        {
            // The tray flips "mapping on": the wanted state is the opposite of the saved one.
            bool wantOn = !_config.Enabled;
            bool segOn = _mappingSeg != null && _mappingSeg.SelectedIndex == 1;
            if (segOn == wantOn && _config.Enabled == wantOn) return;
            if (segOn != wantOn)
            {
                // Setting the segment raises its own handler. Returning here keeps
                // OnEnabledChanged from running twice.
                _mappingSeg.SelectedIndex = wantOn ? 1 : 0;  // fires SelectedIndexChanged->OnEnabledChanged
                return;
            }
            // The segment already shows the wanted state, so the change is applied directly.
            OnEnabledChanged();
        }

        // Marks the close as a real exit rather than a minimize to tray.
        internal void ExitApp()
        {
            _reallyExit = true;
            Close();
        }

        // Writes a line per named control as "name x y width height" in window client
        // coordinates, top-left origin.
        public void DumpLayout(string filePath)
        {
            // The layout is forced to a fixed client size first, so dumps from different runs
            // compare line by line.
            ClientSize = new Size(898, 656);
            PerformLayout();
            LayoutControls();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("window -1 -33 900 690");
            // The body starts below a 48-pixel top bar and fills the rest: 48 + 608 = 656.
            sb.AppendLine("body 0 48 898 608");
            DumpControlRecursive(this, sb);

            File.WriteAllText(filePath, sb.ToString());
        }

        private void DumpControlRecursive(Control c, StringBuilder sb)
        {
            // The form itself is skipped. Unnamed controls produce no line, but their children are
            // still visited.
            if (!ReferenceEquals(c, this) && !string.IsNullOrEmpty(c.Name))
            {
                // Going through screen coordinates gives nested controls positions relative to the
                // form's client area, whatever their parent.
                Point screen = c.PointToScreen(Point.Empty);
                Point relative = PointToClient(screen);
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0} {1} {2} {3} {4}", c.Name, relative.X, relative.Y, c.Width, c.Height));
            }
            foreach (Control child in c.Controls) DumpControlRecursive(child, sb);
        }
    }
}
