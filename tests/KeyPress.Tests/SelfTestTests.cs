using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace KeyPress.Tests
{
    /// <summary>
    /// The built-in UI self-test and the layout dump, against a temporary settings folder. The
    /// self-test also saves the dark-mode choice, which is put back afterwards. Needs a display (Xvfb).
    /// </summary>
    public class SelfTestTests
    {
        // Runs body on an STA thread with the settings in a temporary folder and the dark-mode
        // value as it was before.
        private static void Isolated(Action<string> body)
        {
            string folder = Path.Combine(Path.GetTempPath(), "kp-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string previousFolder = AppPaths.OverrideFolder;
            object dark = null;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\KeyPress"))
                if (k != null) dark = k.GetValue("DarkMode");
            Exception error = null;
            try
            {
                AppPaths.OverrideFolder = Path.Combine(folder, "KeyPress");
                Thread t = new Thread(() => { try { body(folder); } catch (Exception ex) { error = ex; } });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
            }
            finally
            {
                AppPaths.OverrideFolder = previousFolder;
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\KeyPress"))
                {
                    if (dark != null) k.SetValue("DarkMode", dark, RegistryValueKind.DWord);
                    else k.DeleteValue("DarkMode", false);
                }
                try { Directory.Delete(folder, true); } catch { }
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        [Fact]
        public void SelfTestRunsToItsSummary()
        {
            Isolated(folder =>
            {
                string ledger = Path.Combine(folder, "ledger.txt");
                UiSelfTest.Run(ledger);
                string[] lines = File.ReadAllLines(ledger);
                Assert.DoesNotContain(lines, l => l.StartsWith("FAIL ui.harness.exception", StringComparison.Ordinal));
                Assert.StartsWith("SUMMARY ", lines.Last());
            });
        }

        [Fact]
        public void DumpWritesALinePerNamedControl()
        {
            Isolated(folder =>
            {
                string dump = Path.Combine(folder, "layout.txt");
                MainForm form = new MainForm { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000) };
                try
                {
                    form.Show();
                    Application.DoEvents();
                    form.DumpLayout(dump);
                }
                finally
                {
                    try { form.Hide(); } catch { }
                    try { form.Dispose(); } catch { }
                }
                string[][] rows = File.ReadAllLines(dump).Select(l => l.Split(' ')).ToArray();
                foreach (string name in new[] { "gest_card", "g1_input", "kb_card", "keys_scroll", "theme_toggle", "btn_save" })
                {
                    string[] row = rows.SingleOrDefault(r => r[0] == name);
                    Assert.True(row != null, name + " is missing from the dump");
                    Assert.Equal(5, row.Length);
                    Assert.True(int.Parse(row[3]) > 0 && int.Parse(row[4]) > 0, name + " has no size");
                }
            });
        }
    }
}
