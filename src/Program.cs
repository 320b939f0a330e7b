using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace KeyPress
{
    internal static class Program
    {
        // The name the running window's activation listener waits on (MainForm.StartActivateListener).
        private const string ActivateEventName = "KeyPress.Activate";
        // Where MainForm keeps the theme choice (SaveDarkPreference).
        private const string DarkModeKey = @"Software\KeyPress";

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string mode = args.Length > 0 ? args[0] : null;
            if (mode == "--ui-selftest" || mode == "--dump-layout" || mode == "--shots")
            {
                return RunTestMode(mode, args.Length > 1 ? args[1] : null);
            }

            // The first start creates the event and keeps it open while it runs. A later start
            // only opens it, signals the running window to come to the front, and exits.
            bool first;
            using (EventWaitHandle activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName, out first))
            {
                // Mono keeps named events inside one process; there the stand-in carries a later
                // start's signal to the first one.
                StubActivation relay = Platform.IsWindows ? null : StubActivation.Claim(activate);
                if (!Platform.IsWindows && relay == null) first = false;
                if (!first)
                {
                    activate.Set();
                    return 0;
                }

                try
                {
                    Application.Run(new MainForm());
                }
                finally
                {
                    if (relay != null) relay.Dispose();
                }
            }
            return 0;
        }

        // --ui-selftest [file] writes the self-test ledger and returns its exit code;
        // --dump-layout <file> writes the layout dump; --shots <dir> writes the screenshots.
        internal static int RunTestMode(string mode, string path)
        {
            if (mode != "--ui-selftest" && string.IsNullOrEmpty(path))
            {
                Console.Error.WriteLine(mode + " needs a path");
                return 2;
            }

            // The checks change and save settings, so they run against a fresh temporary
            // settings folder; the user's settings, log and keys are never touched.
            string folder = Path.Combine(Path.GetTempPath(), "KeyPress-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            AppPaths.OverrideFolder = Path.Combine(folder, "KeyPress");
            // The theme choice is kept in the registry, which the self-test changes: it is put
            // back afterwards.
            object dark = null;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(DarkModeKey))
                    if (k != null) dark = k.GetValue("DarkMode");
            }
            catch { }
            try
            {
                if (mode == "--ui-selftest") return UiSelfTest.Run(path);

                // The dump and the shots need a shown window, placed off the desktop as the
                // self-test does.
                MainForm form = new MainForm();
                try
                {
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-4000, -4000);
                    form.Show();
                    Application.DoEvents();
                    if (mode == "--dump-layout") form.DumpLayout(path);
                    else form.CaptureInteractShots(path);
                }
                finally
                {
                    // Ended as the tray's Exit ends it, so the tray icon goes too.
                    try { form.ExitApp(); } catch { }
                    try { form.Dispose(); } catch { }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(mode + " failed: " + ex);
                return 1;
            }
            finally
            {
                AppPaths.OverrideFolder = null;
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(DarkModeKey))
                    {
                        if (dark != null) k.SetValue("DarkMode", dark, RegistryValueKind.DWord);
                        else k.DeleteValue("DarkMode", false);
                    }
                }
                catch { }
                try { Directory.Delete(folder, true); } catch { }
            }
        }
    }
}
