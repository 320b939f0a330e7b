/*
 * Drives the real MainForm through its user-facing jobs: loading and saving settings, choosing a
 * keyboard, capturing and editing keys, the theme, the tray, and live mapping. Before any window
 * exists, each test points XDG_CONFIG_HOME at a new subfolder of the fixture's root and sends
 * action output to actions.txt there. WithWindow runs each window on its own STA thread, and
 * PumpFor and PumpUntil pump its messages. Key input goes through StubKeyboards.Shared. Results
 * are read back from the log file, actions.txt and Config.Load, while private fields and protected
 * handlers are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace KeyPress.Tests
{
    /// <summary>
    /// One temporary root for the settings folders of the MainForm job tests. Starts nothing.
    /// </summary>
    public sealed class MainFormFixture : IDisposable
    {
        /// <summary>
        /// One root per test class run, shared by every test through IClassFixture; each test adds
        /// its own GUID subfolder beneath it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "kp-mainform-" + Guid.NewGuid().ToString("N"));

        public MainFormFixture() { Directory.CreateDirectory(Root); }

        /// <summary>
        /// Errors during cleanup are swallowed, so a file still held open cannot fail the run.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
    }

    /// <summary>
    /// The main window's jobs, through MainForm as the program starts it, on the stand-in keyboards
    /// and desktop of stubs/. Each test gets its own settings folder (XDG_CONFIG_HOME) before any
    /// window exists. Needs a display (Xvfb).
    /// </summary>
    public class MainFormJobTests : IClassFixture<MainFormFixture>
    {
        // The End key (scan 0x4F, E0) and A (scan 0x1E) as stored in the settings file.
        private const string EndKey = "{\"ScanCode\":79,\"Vk\":35,\"Extended\":true,\"KeyName\":\"End\",\"Tap\":{\"Type\":\"typetext\",\"Value\":\"x\"},\"Hold\":{\"Type\":\"openurl\",\"Value\":\"https://example.com/hold\"},\"DoubleTap\":{\"Type\":\"sendkeys\",\"Value\":\"ctrl+a\"}}";
        /// <summary>
        /// AKey has all three gestures set to none, so a test starts from a key with nothing
        /// assigned. EndKey above assigns a tap, a hold and a double tap.
        /// </summary>
        private const string AKey = "{\"ScanCode\":30,\"Vk\":65,\"Extended\":false,\"KeyName\":\"A\",\"Tap\":{\"Type\":\"none\",\"Value\":\"\"},\"Hold\":{\"Type\":\"none\",\"Value\":\"\"},\"DoubleTap\":{\"Type\":\"none\",\"Value\":\"\"}}";

        private readonly string _settings;
        private readonly string _actions;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own home folder. Environment
        /// variables are process-wide, so they are set here, before any window reads them.
        /// </summary>
        public MainFormJobTests(MainFormFixture fixture)
        {
            string home = Path.Combine(fixture.Root, Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            _actions = Path.Combine(home, "actions.txt");
            Environment.SetEnvironmentVariable(StubActionPlatform.EnvironmentVariable, _actions);
            _settings = AppPaths.Folder;
            // AppPaths.Folder is read right after the variable is set; if it resolved anywhere
            // else, later steps would touch another settings folder, so the test stops here.
            Assert.StartsWith(home, _settings);
            Directory.CreateDirectory(_settings);
        }

        private static string Settings(int holdMs, bool enabled, params string[] keys)
        {
            // Builds a settings text for the external keyboard, with its path's backslashes
            // doubled for JSON. For example, Settings(700, false, EndKey) gives a hold of 700,
            // mapping off and one key.
            return "{\"DevicePath\":\"" + StubKeyboards.ExternalPath.Replace("\\", "\\\\") + "\",\"DeviceName\":\"Stand-in USB Keypad\",\"DeviceVidPid\":\"C0F4:01F5\","
                + "\"HoldMs\":" + holdMs + ",\"DoubleTapMs\":350,\"Enabled\":" + (enabled ? "true" : "false")
                + ",\"StartWithWindows\":false,\"Mappings\":[" + string.Join(",", keys) + "]}";
        }

        private void Write(string file, string text) { File.WriteAllText(Path.Combine(_settings, file), text); }

        /// <summary>
        /// A missing log reads as empty, so Contains assertions fail with a message instead of an
        /// exception.
        /// </summary>
        private string Log() { return File.Exists(AppPaths.LogFile) ? File.ReadAllText(AppPaths.LogFile) : ""; }

        // Read with write sharing: Mono refuses the dispatcher's write to a file this process holds
        // open without it (File.ReadAllText), and the action then fails.
        private string Actions()
        {
            // Before any action has run the file does not exist, and empty text stands for no
            // actions.
            if (!File.Exists(_actions)) return "";
            using (FileStream stream = new FileStream(_actions, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        // ---- driving the window ----

        // Windows Forms runs on one STA thread per test, as the program's Main does.
        private static void OnUi(Action body)
        {
            Exception error = null;
            // The exception is caught on the UI thread and rethrown on the test thread by
            // ExceptionDispatchInfo, which keeps its original stack trace.
            Thread t = new Thread(() => { try { body(); } catch (Exception ex) { error = ex; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        // Opens the window off-screen, runs body, then exits through the tray menu.
        private static void WithWindow(Action<MainForm> body)
        {
            OnUi(() =>
            {
                // The window is placed far off the visible area, yet it is still shown and
                // receives messages.
                MainForm form = new MainForm { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000) };
                try
                {
                    form.Show();
                    // 50 ms of pumping lets the messages queued at load run before body.
                    PumpFor(50);
                    body(form);
                }
                finally
                {
                    // Closing only hides the window, so Exit in the tray is what disposes it. The
                    // finally runs it even when body fails, unless the form is already gone.
                    if (!form.IsDisposed) TrayItem(form, "Exit").PerformClick();
                }
                // Confirms that Exit really disposed the window.
                Assert.True(form.IsDisposed);
            });
        }

        private static void PumpFor(int ms)
        {
            int end = Environment.TickCount + ms;
            // Comparing by difference stays correct when Environment.TickCount wraps past
            // int.MaxValue, and the loop pumps at least once even for 0 ms.
            do { Application.DoEvents(); Thread.Sleep(5); } while (Environment.TickCount - end < 0);
        }

        private static bool PumpUntil(Func<bool> done, int ms)
        {
            int end = Environment.TickCount + ms;
            while (!done())
            {
                // Returns false on timeout, and callers pass the result to Assert.True along with
                // diagnostic text.
                if (Environment.TickCount - end >= 0) return false;
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        private static T Find<T>(Control root, string name) where T : Control
        {
            // The search is recursive, and Single throws if the name matches no control or more
            // than one.
            return (T)root.Controls.Find(name, true).Single();
        }

        // Raises a control's own input handler (OnClick, OnMouseDown...), as a real click would.
        private static void Raise(Control c, string handler, EventArgs e)
        {
            // Matching the exact argument type picks the overload that takes e's class, such as
            // MouseEventArgs for OnMouseDown. Invoke wraps any exception thrown inside it in
            // TargetInvocationException.
            c.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { e.GetType() }, null)
                .Invoke(c, new object[] { e });
        }

        private static void Click(Control c) { Raise(c, "OnClick", EventArgs.Empty); }

        private static void Mouse(Control c, string handler, int y)
        {
            // Left button, one click, at x 20 and the given y in the control's own coordinates.
            Raise(c, handler, new MouseEventArgs(MouseButtons.Left, 1, 20, y, 0));
        }

        private static ToolStripItem TrayItem(MainForm form, string text)
        {
            // Reads the private _tray field, then finds the menu item by its visible text, which
            // must be unique.
            NotifyIcon tray = (NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            return tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
        }

        // Runs act inside the loop of the dialog of type T that open shows; a dialog still open
        // 5 s later is cancelled, so a capture that never completes fails instead of hanging.
        private static void WhileDialog<T>(Action<T> act, Action open) where T : Form
        {
            // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the modal
            // loop that open starts.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 60 };
            int step = 0;
            timer.Tick += (s, e) =>
            {
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (dialog == null) return;
                step++;
                // Steps count only ticks that find the dialog open, and act runs on the second of
                // them. After 80 such ticks, about 4.8 s at 60 ms, the dialog is closed.
                if (step == 2) act(dialog);
                else if (step > 80) dialog.Close();
            };
            timer.Start();
            // Disposing the timer stops it once open returns, so it cannot act on a dialog opened
            // later.
            try { open(); } finally { timer.Dispose(); }
        }

        /// <summary>
        /// Feed returns false for a line it could not apply, which fails the test at the input
        /// step.
        /// </summary>
        private static void Key(string line) { Assert.True(StubKeyboards.Shared.Feed(line)); }

        // ---- the jobs ----

        [Fact]
        public void StartShowsTheSavedSettingsAndTheTrayExitEndsIt()
        {
            // Hold 700 with mapping off; the assertions read these values back from the named
            // controls.
            Write("config.json", Settings(700, false, EndKey));
            WithWindow(form =>
            {
                Assert.Equal("KeyPress", form.Text);
                Assert.Equal(700, Find<StepperField>(form, "hold_stepper").Value);
                Assert.Equal("Stand-in USB Keypad", Find<Label>(form, "devname").Text);
                Assert.Equal("End", Find<KeysGridView>(form, "keys_scroll").Mappings.Single().KeyName);
                Assert.False(form.TestRecording);
            });
        }

        [Fact]
        public void ADamagedSettingsFileIsRestoredFromItsBackup()
        {
            // The truncated JSON makes the primary file unreadable, while the backup holds a hold
            // of 650 and one key.
            Write("config.json", "{\"HoldMs\":");
            Write("config.json.bak", Settings(650, false, EndKey));
            WithWindow(form =>
            {
                Assert.Equal(650, Find<StepperField>(form, "hold_stepper").Value);
                Assert.Single(Find<KeysGridView>(form, "keys_scroll").Mappings);
            });
            // The log is checked after the window has exited.
            Assert.Contains("restored from the backup", Log());
        }

        [Fact]
        public void ADamagedSettingsFileWithoutBackupIsNeverOverwritten()
        {
            Write("config.json", "{\"HoldMs\":");
            WithWindow(form =>
            {
                Find<StepperField>(form, "hold_stepper").Value = 900;
                Click(Find<Control>(form, "btn_save"));
            });
            // The damaged text is still there byte for byte: the save was skipped, not attempted.
            Assert.Equal("{\"HoldMs\":", File.ReadAllText(AppPaths.ConfigFile));
            Assert.Contains("Save skipped", Log());
            Assert.DoesNotContain("Settings saved", Log());
        }

        [Fact]
        public void SavedSettingsSurviveARestart()
        {
            WithWindow(form =>
            {
                Find<StepperField>(form, "hold_stepper").Value = 800;
                // With the file deleted while the window is open, the save writes it anew. The
                // second window must then read 800 from disk.
                File.Delete(AppPaths.ConfigFile);
                Click(Find<Control>(form, "btn_save"));
            });
            WithWindow(form => Assert.Equal(800, Find<StepperField>(form, "hold_stepper").Value));
        }

        [Fact]
        public void ATimingChangeThatCannotBeSavedIsRolledBack()
        {
            // A folder where the settings file belongs makes every save fail.
            Directory.CreateDirectory(AppPaths.ConfigFile);
            WithWindow(form =>
            {
                StepperField hold = Find<StepperField>(form, "hold_stepper");
                hold.Value = 1200;
                // Setting 1200 triggers a save, and when the save fails the value returns to 500.
                // The caption must follow the restored value: 500 ms shows as 0.5 s.
                Assert.Equal(500, hold.Value);
                Assert.Equal("Fires at 0.5 s", Find<Label>(form, "hold_caption").Text);
            });
            Assert.Contains("Save failed (timing)", Log());
        }

        [Fact]
        public void TheBuiltInKeyboardIsRefusedFromTheDropdown()
        {
            WithWindow(form =>
            {
                DropdownBox devices = Find<DropdownBox>(form, "kb_dropdown");
                // The index found in KeyboardDevices.List is used directly as a dropdown index, so
                // both must list the devices in the same order.
                int builtIn = KeyboardDevices.List().FindIndex(d => d.IsInternal);
                int selected = devices.SelectedIndex;
                Assert.NotEqual(builtIn, selected);
                devices.SelectedIndex = builtIn;
                // Selecting the built-in keyboard is refused and the previous selection stays; a
                // refresh must not move to it either.
                Assert.Equal(selected, devices.SelectedIndex);
                Click(Find<Control>(form, "btn_refresh"));
                Assert.Equal(selected, devices.SelectedIndex);
            });
            Assert.Contains("Device rejected", Log());
            // The saved device path is still the external keyboard's.
            Assert.Equal(StubKeyboards.ExternalPath, Config.Load().DevicePath);
        }

        [Fact]
        public void DetectAndAddKeyCaptureTheKeyboardAndTheKey()
        {
            WithWindow(form =>
            {
                // Presses and releases scan code 0x1E on the external keyboard, 30 ms apart,
                // inside whichever capture dialog is open.
                Action<CaptureForm> pressA = dialog => { Key("down ext 0x1E"); PumpFor(30); Key("up ext 0x1E"); };
                WhileDialog(pressA, () => Click(Find<Control>(form, "btn_detect")));
                // Two captures in a row, one through the detect button and one through add key.
                // The log and the saved file below confirm both.
                WhileDialog(pressA, () => Click(Find<Control>(form, "btn_addkey")));
                Assert.Equal("A", Find<KeysGridView>(form, "keys_scroll").Mappings.Single().KeyName);
            });
            Assert.Contains("Detected keyboard: Stand-in USB Keypad", Log());
            // 0x1E is the scan code fed above, and reading it back from disk shows the capture was
            // saved.
            Assert.Equal(0x1E, Config.Load().Mappings.Single().ScanCode);
        }

        [Fact]
        public void KeysAreSelectedReorderedByDragAndRemoved()
        {
            Write("config.json", Settings(500, false, EndKey, AKey));
            WithWindow(form =>
            {
                KeysGridView keys = Find<KeysGridView>(form, "keys_scroll");
                // The first row is pressed at y 5 and held 450 ms, then moved to and released on
                // the bottom pixel row.
                Mouse(keys, "OnMouseDown", 5);
                PumpFor(450);
                Mouse(keys, "OnMouseMove", keys.Height - 1);
                Mouse(keys, "OnMouseUp", keys.Height - 1);
                // The new order is already in the file while the window is open: A first, then
                // End.
                Assert.Equal(new[] { "A", "End" }, Config.Load().Mappings.Select(m => m.KeyName));
                // End stays selected after the drag, so Remove deletes it and only A is left.
                Assert.Equal("End", Find<Label>(form, "title").Text);
                Click(Find<Control>(form, "btn_remove"));
            });
            Assert.Equal("A", Config.Load().Mappings.Single().KeyName);
        }

        [Fact]
        public void AGesturesActionAndValueAreSaved()
        {
            Write("config.json", Settings(500, false, AKey));
            WithWindow(form =>
            {
                Find<KeysGridView>(form, "keys_scroll").SelectedIndex = 0;
                // Index 1 of the first gesture's dropdown; it is saved below as openapp.
                Find<DropdownBox>(form, "g1_dropdown").SelectedIndex = 1;
                // Typed key by key: each key goes in at the caret.
                TextBox box = Find<FramedInput>(form, "g1_input").InnerTextBox;
                // Assigning SelectedText inserts at the caret, one character at a time, as typing
                // would.
                foreach (char c in "\"C:\\Program Files\\My App\\app.exe\" ") box.SelectedText = c.ToString();
                Assert.Equal("\"C:\\Program Files\\My App\\app.exe\" ", box.Text);
                Click(Find<Control>(form, "btn_save"));
            });
            ActionDef tap = Config.Load().Mappings.Single().Tap;
            Assert.Equal("openapp", tap.Type);
            // The value is saved without the quotes and the trailing space that were typed.
            Assert.Equal("C:\\Program Files\\My App\\app.exe", tap.Value);
        }

        [Fact]
        public void ClosingHidesTheWindowToTheTrayAndASecondStartBringsItBack()
        {
            WithWindow(form =>
            {
                form.Close();
                // Close only hides the window, which stays alive behind the tray.
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
                // What a second start signals (Program.Main, or the stand-in's relay under Mono).
                // Listeners of earlier tests' windows may still wait on the same event, and each
                // Set wakes one waiter, so it is set until this window answers.
                using (EventWaitHandle activate = new EventWaitHandle(false, EventResetMode.AutoReset, "KeyPress.Activate"))
                    Assert.True(PumpUntil(() => { activate.Set(); return form.Visible; }, 3000));
            });
        }

        [Fact]
        public void TheKeyEditorOpensOnADoubleClickAndItsResultIsSaved()
        {
            Write("config.json", Settings(500, false, AKey));
            WithWindow(form =>
            {
                KeysGridView keys = Find<KeysGridView>(form, "keys_scroll");
                // A press and release at y 5 selects the first row before the double click.
                Mouse(keys, "OnMouseDown", 5);
                Mouse(keys, "OnMouseUp", 5);
                WhileDialog<KeyEditForm>(editor =>
                {
                    // Index 3 of the tap action list; it is saved below as typetext.
                    Find<ComboBox>(editor, "TapActionType").SelectedIndex = 3;
                    Find<TextBox>(editor, "TapText").Text = "edited";
                    Find<Button>(editor, "SaveButton").PerformClick();
                }, () => Raise(keys, "OnDoubleClick", EventArgs.Empty));
                // Only the tap now has an action, so one of the three gestures counts as assigned.
                Assert.Equal("1 of 3 gestures assigned", Find<Label>(form, "subtitle").Text);
            });
            ActionDef tap = Config.Load().Mappings.Single().Tap;
            Assert.Equal("typetext", tap.Type);
            Assert.Equal("edited", tap.Value);
        }

        [Fact]
        public void WithMappingOnTheExternalKeyboardsGesturesRunTheirActions()
        {
            Write("config.json", Settings(500, false, EndKey));
            WithWindow(form =>
            {
                Label status = Find<Label>(form, "devsub");
                // The settings have mapping off, so the status starts as paused.
                Assert.EndsWith("paused", status.Text);
                // An identical keyboard (same VID/PID, another path) listed first must not take the mapping.
                List<KeyboardDevice> devices = (List<KeyboardDevice>)typeof(MainForm).GetField("_deviceList", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                KeyboardDevice saved = devices.Single(d => d.Path == StubKeyboards.ExternalPath);
                devices.Insert(0, new KeyboardDevice { Path = saved.Path.Replace("&0&0000#", "&0&0001#"), Handle = new IntPtr(0x1003), Name = saved.Name, VidPid = saved.VidPid, Display = saved.Display, IsSelectable = true });
                // The second segment turns mapping on.
                Find<SegmentedControl>(form, "mapping_seg").SelectedIndex = 1;
                Assert.EndsWith("listening", status.Text);

                Key("down ext 0x4F e0"); PumpFor(30); Key("up ext 0x4F e0");
                // The tap of End, typetext "x", must show up in actions.txt within 3 s; on failure
                // the file's content is the message.
                Assert.True(PumpUntil(() => Actions().Contains("send text:\"x\""), 3000), Actions());

                int lines = Actions().Length;
                // The same key on the built-in keyboard must add nothing. 800 ms is longer than
                // both the 500 ms hold and the 350 ms double-tap window.
                Key("down builtin 0x4F e0"); PumpFor(30); Key("up builtin 0x4F e0");
                PumpFor(800);
                Assert.Equal(lines, Actions().Length);

                // Pausing from the tray stops the external keyboard's key too.
                TrayItem(form, "Pause / resume mapping").PerformClick();
                Assert.EndsWith("paused", status.Text);
                Key("down ext 0x4F e0"); PumpFor(30); Key("up ext 0x4F e0");
                PumpFor(800);
                Assert.Equal(lines, Actions().Length);
            });
            // The pause also reaches the saved file: Enabled is false.
            Assert.False(Config.Load().Enabled);
        }

        // Theme and Start with Windows are kept in the registry, outside the settings folder:
        // the value is put back after body.
        private static void KeepingRegistryValue(string key, string name, Action body)
        {
            object saved;
            // Gets the current value, or null when the key or the value is absent.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) saved = k != null ? k.GetValue(name) : null;
            try { body(); }
            finally
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
                {
                    // Puts the old value back, or removes the value the test created; DeleteValue
                    // with false ignores a value that is absent.
                    if (saved != null) k.SetValue(name, saved);
                    else k.DeleteValue(name, false);
                }
            }
        }

        [Fact]
        public void TheThemeFollowsThePillTheTrayAndF11()
        {
            KeepingRegistryValue(@"Software\KeyPress", "DarkMode", () => WithWindow(form =>
            {
                bool dark = Palette.IsDark;
                // A press on the theme pill flips Palette.IsDark, and the tray item's check mark
                // must follow it.
                Mouse(Find<Control>(form, "theme_toggle"), "OnMouseDown", 10);
                Assert.Equal(!dark, Palette.IsDark);
                ToolStripMenuItem item = (ToolStripMenuItem)TrayItem(form, "Dark mode");
                Assert.Equal(!dark, item.Checked);
                item.PerformClick();
                Assert.Equal(dark, Palette.IsDark);
                // ProcessCmdKey is protected, so it is invoked by reflection with an empty Message
                // and F11; true means the key was handled.
                Message m = new Message();
                object[] args = { m, Keys.F11 };
                Assert.True((bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args));
                // Three toggles leave the theme opposite to where it began; the registry value is
                // restored afterwards.
                Assert.Equal(!dark, Palette.IsDark);
            }));
        }

        [Fact]
        public void StartWithWindowsIsSaved()
        {
            KeepingRegistryValue(@"Software\Microsoft\Windows\CurrentVersion\Run", "KeyPress",
                () => WithWindow(form => Find<SegmentedControl>(form, "startwin_seg").SelectedIndex = 1));
            Assert.True(Config.Load().StartWithWindows);
        }

        [Fact]
        public void ClearEmptiesTheActivityLog()
        {
            WithWindow(form =>
            {
                ActivityView view = Find<ActivityView>(form, "activity_view");
                // _messages is read afresh on every call, so the count reflects the list after
                // Clear.
                Func<int> count = () => ((System.Collections.ICollection)typeof(ActivityView).GetField("_messages", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(view)).Count;
                view.AddLog("something");
                Click(Find<Control>(form, "btn_clear"));
                Assert.Equal(0, count());
            });
        }

        [Fact]
        public void RecordTakesTheNextComboIntoTheSendKeysRow()
        {
            Write("config.json", Settings(500, false, AKey));
            WithWindow(form =>
            {
                Find<KeysGridView>(form, "keys_scroll").SelectedIndex = 0;
                // Index 4 of the first gesture's dropdown; this is the row that takes a recorded
                // combo.
                Find<DropdownBox>(form, "g1_dropdown").SelectedIndex = 4;
                form.TestClickRecord();
                Assert.True(form.TestRecording);
                // Ctrl+K while recording ends the recording and writes "ctrl+k" into the row's
                // input.
                Raise(form, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.K));
                Assert.False(form.TestRecording);
                Assert.Equal("ctrl+k", Find<FramedInput>(form, "g1_input").Text);
            });
        }

        [Fact]
        public void SimulatePlaysTheRowsSequenceWithoutSendingInput()
        {
            Write("config.json", Settings(500, false, AKey));
            WithWindow(form =>
            {
                Find<KeysGridView>(form, "keys_scroll").SelectedIndex = 0;
                Find<DropdownBox>(form, "g1_dropdown").SelectedIndex = 4;
                FramedInput input = Find<FramedInput>(form, "g1_input");
                input.Text = "ctrl+a";
                Click(input.TestSimButton);
                // The log is polled for up to 8 s for "Done"; on failure the whole log is the
                // message.
                Assert.True(PumpUntil(() => Log().Contains("Done"), 8000), Log());
            });
            Assert.Contains("Ctrl+A", Log());
            // The log names the combo, but actions.txt stays empty, so simulating sends no input.
            Assert.Equal("", Actions());
        }

        [Fact]
        public void TheBigKeycapTimesAHoldAndADoubleTap()
        {
            Write("config.json", Settings(500, false, AKey));
            WithWindow(form =>
            {
                Find<KeysGridView>(form, "keys_scroll").SelectedIndex = 0;
                Control key = Find<Control>(form, "bigkey");
                // The first press lasts 650 ms, past the 500 ms hold. Two short presses 60 ms
                // apart follow; the log must then show "Held " and "Gap ".
                Mouse(key, "OnMouseDown", 10); PumpFor(650); Mouse(key, "OnMouseUp", 10);
                PumpFor(100);
                Mouse(key, "OnMouseDown", 10); PumpFor(30); Mouse(key, "OnMouseUp", 10);
                PumpFor(60);
                Mouse(key, "OnMouseDown", 10); PumpFor(30); Mouse(key, "OnMouseUp", 10);
                PumpFor(100);
            });
            Assert.Contains("Held ", Log());
            Assert.Contains("Gap ", Log());
        }

        [Fact]
        public void UnpluggingTheKeyboardStopsMappingAndPluggingItBackResumesIt()
        {
            // Mapping is on in the settings, so the window starts listening right away.
            Write("config.json", Settings(500, true, EndKey));
            WithWindow(form =>
            {
                Label status = Find<Label>(form, "devsub");
                Assert.EndsWith("listening", status.Text);
                try
                {
                    // Removing the external keyboard must move the status off listening within 3
                    // s. The finally plugs it back in even on failure, so later tests still find
                    // it.
                    Key("remove ext");
                    Assert.True(PumpUntil(() => !status.Text.EndsWith("listening"), 3000), status.Text);
                }
                finally { Key("arrive ext"); }
                // Plugging the keyboard back in must bring back listening within 5 s, without a
                // user action.
                Assert.True(PumpUntil(() => status.Text.EndsWith("listening"), 5000), status.Text);
            });
            Assert.Contains("mapping stopped", Log());
        }

        [Fact]
        public void TheCardsCollapseAndExpand()
        {
            WithWindow(form =>
            {
                Control general = Find<Control>(form, "general_card");
                Click(Find<Control>(form, "general_toggle"));
                // A collapsed card is exactly 40 pixels high and hides its rows, such as
                // detect_row.
                Assert.Equal(40, general.Height);
                Assert.False(Find<Control>(form, "detect_row").Visible);
                Click(Find<Control>(form, "general_toggle"));
                Assert.True(general.Height > 40);
            });
        }
    }
}
