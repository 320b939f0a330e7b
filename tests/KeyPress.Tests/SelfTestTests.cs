/*
 * Runs the program's start switches through Program.RunTestMode and checks the files they write.
 * RunMode runs each switch on a new STA thread and waits for it to finish. It catches any
 * exception on that thread, throws it again on the test thread, and then hands the output path to
 * the check callback. Each run gets its own temporary folder, which is deleted afterwards whether
 * or not the check passed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xunit;

namespace KeyPress.Tests
{
    /// <summary>
    /// The built-in UI self-test, the layout dump and the screenshots, run as the program's start switches run them
    /// (a temporary settings folder, the theme choice put back). Needs a display (Xvfb).
    /// </summary>
    public class SelfTestTests
    {
        // Runs a start switch on an STA thread, writing into a temporary folder.
        private static void RunMode(string mode, string file, Action<string> check)
        {
            // The Guid gives every run its own folder, so parallel or leftover runs cannot read
            // each other's files.
            string folder = Path.Combine(Path.GetTempPath(), "kp-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string output = Path.Combine(folder, file);
            Exception error = null;
            try
            {
                // An exception on the worker thread would not fail the test by itself, so it is
                // caught and stored in error.
                Thread t = new Thread(() => { try { Program.RunTestMode(mode, output); } catch (Exception ex) { error = ex; } });
                // Windows Forms needs a single-threaded apartment, and the state must be set
                // before Start.
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
                // ExceptionDispatchInfo throws it again with its original stack trace.
                if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
                check(output);
            }
            finally
            {
                // A failed delete is ignored so that it cannot hide the real test result.
                try { Directory.Delete(folder, true); } catch { }
            }
        }

        [Fact]
        public void SelfTestRunsToItsSummary()
        {
            RunMode("--ui-selftest", "ledger.txt", ledger =>
            {
                string[] lines = File.ReadAllLines(ledger);
                Assert.DoesNotContain(lines, l => l.StartsWith("FAIL ui.harness.exception", StringComparison.Ordinal));
                // A step sealed by "+ step" keeps all its open modifiers.
                Assert.Contains("PASS ui.interact.chips.step.first-open", lines);
                Assert.StartsWith("SUMMARY ", lines.Last());
            });
        }

        [Fact]
        public void DumpWritesALinePerNamedControl()
        {
            RunMode("--dump-layout", "layout.txt", dump =>
            {
                // Each dump line is split on spaces, and a control's row must have five fields;
                // fields 3 and 4 are read as its size.
                string[][] rows = File.ReadAllLines(dump).Select(l => l.Split(' ')).ToArray();
                foreach (string name in new[] { "gest_card", "g1_input", "kb_card", "keys_scroll", "theme_toggle", "btn_save" })
                {
                    // SingleOrDefault throws if a name appears twice, so a duplicate row also
                    // fails the test.
                    string[] row = rows.SingleOrDefault(r => r[0] == name);
                    Assert.True(row != null, name + " is missing from the dump");
                    Assert.Equal(5, row.Length);
                    Assert.True(int.Parse(row[3]) > 0 && int.Parse(row[4]) > 0, name + " has no size");
                }
            });
        }

        [Fact]
        public void ShotsWritesItsPictures()
        {
            // Here the output path is a folder, and the check looks for PNG files inside it.
            RunMode("--shots", "shots", dir =>
            {
                string[] shots = Directory.GetFiles(dir, "*.png");
                Assert.Contains(shots, f => Path.GetFileName(f) == "interact-window.png");
                foreach (string f in shots)
                    using (System.Drawing.Image picture = System.Drawing.Image.FromFile(f)) Assert.True(picture.Width > 0);
            });
        }
    }
}
