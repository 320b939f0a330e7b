using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace KeyPress
{
    static class UiSelfTest
    {
        public static int Run(string outPath)
        {
            UiCheckContext ctx = new UiCheckContext();
            string path = ResolvePath(outPath);
            MainForm form = null;
            int rc = 1;
            try
            {
                form = new MainForm();
                form.StartPosition = FormStartPosition.Manual;
                // The window must be shown for the checks to run, but this location keeps it off
                // the visible desktop. Manual start position is set first because otherwise
                // Location is ignored on show.
                form.Location = new Point(-4000, -4000);
                form.Show();
                form.CreateControl();
                // Pumps pending messages so handle creation and layout finish before the checks
                // read control state.
                Application.DoEvents();
                form.RunUiSelfTest(ctx);
                // Zero failures counts as success, including a run where no check reported at all.
                rc = ctx.Failed == 0 ? 0 : 1;
            }
            catch (Exception ex)
            {
                ctx.Report("ui.harness.exception", false, ex.GetType().Name + ": " + OneLine(ex.Message));
                rc = 1;
            }
            finally
            {
                if (form != null)
                {
                    // Ending and Dispose are guarded separately so a failure in one still lets the
                    // other run. Cleanup errors never change the exit code. The window is ended as
                    // the tray's Exit ends it, so the tray icon goes too.
                    try { form.ExitApp(); } catch { }
                    try { form.Dispose(); } catch { }
                }
            }

            // The report is written after the form is gone, so a harness exception still produces
            // a ledger. A failed write forces a nonzero result even when every check passed.
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(path, ctx.Ledger());
            }
            catch
            {
                rc = 1;
            }

            return rc;
        }

        private static string ResolvePath(string outPath)
        {
            if (string.IsNullOrEmpty(outPath))
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui_selftest.txt");

            // GetFullPath throws on malformed paths. Those fall back to the default report next to
            // the executable, as an empty argument does.
            try { return Path.GetFullPath(outPath); }
            catch { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui_selftest.txt"); }
        }

        private static string OneLine(string s)
        {
            // Keeps each ledger entry on one line so the file parses line by line.
            return s == null ? "" : s.Replace('\r', ' ').Replace('\n', ' ');
        }
    }

    sealed class UiCheckContext
    {
        private readonly System.Collections.Generic.List<string> _lines = new System.Collections.Generic.List<string>();
        public int Passed;
        public int Failed;
        public int Total { get { return Passed + Failed; } }

        /// <summary>
        /// The reason is recorded only for failures. A null or empty reason leaves just "FAIL id".
        /// </summary>
        public void Report(string id, bool passed, string why)
        {
            if (passed)
            {
                Passed++;
                _lines.Add("PASS " + id);
                return;
            }

            Failed++;
            string line = "FAIL " + id;
            if (!string.IsNullOrEmpty(why))
                line = line + ": " + why;
            _lines.Add(line);
        }

        /// <summary>
        /// Entries end in CRLF and the summary line comes last, e.g. 3 passes and 1 failure give
        /// "SUMMARY 3 1 4".
        /// </summary>
        public string Ledger()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < _lines.Count; i++)
                sb.Append(_lines[i]).Append("\r\n");
            sb.Append("SUMMARY ").Append(Passed).Append(' ')
              .Append(Failed).Append(' ').Append(Total).Append("\r\n");
            return sb.ToString();
        }
    }

    sealed class UiTheme : IDisposable
    {
        public const int OuterSpacing = 16;
        public const int RelatedSpacing = 8;
        private readonly Font _bodyFont;
        private readonly Font _headingFont;
        private bool _disposed;

        public Font BodyFont { get { return _bodyFont; } }
        public Font HeadingFont { get { return _headingFont; } }

        public UiTheme()
        {
            // Never smaller than 10 points, but follows a larger system message font.
            _bodyFont = new Font("Segoe UI", Math.Max(10f, SystemFonts.MessageBoxFont.SizeInPoints));
            try
            {
                _headingFont = new Font(_bodyFont, FontStyle.Bold);
            }
            catch
            {
                // Releases the body font if the bold variant cannot be created, so a failed
                // constructor leaks nothing.
                _bodyFont.Dispose();
                throw;
            }
        }

        public void Apply(Form form)
        {
            if (form == null) throw new ArgumentNullException("form");
            form.Font = _bodyFont;
            form.BackColor = SystemColors.Control;
            form.ForeColor = SystemColors.ControlText;
        }

        public static Label CreateLabel(string name, string text)
        {
            return new Label
            {
                Name = name,
                Text = text,
                AccessibleName = text.Replace("&", ""),
                AutoSize = true,
                Dock = DockStyle.Fill,
                TabStop = false,
                Margin = new Padding(0, 0, 0, RelatedSpacing),
                ForeColor = SystemColors.ControlText
            };
        }

        public static Button CreateButton(string name, string text)
        {
            return new Button
            {
                Name = name,
                Text = text,
                AccessibleName = text.Replace("&", ""),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(88, 32),
                Padding = new Padding(8, 4, 8, 4),
                Margin = Padding.Empty,
                UseVisualStyleBackColor = true
            };
        }

        public static void FitToWorkingArea(Form form, Rectangle workingArea, Size preferredClientSize, Size minimumClientSize)
        {
            if (form == null) throw new ArgumentNullException("form");
            if (workingArea.Width <= 0 || workingArea.Height <= 0) throw new ArgumentException("Invalid editor working area.", "workingArea");

            // Non-client size (borders and caption) is measured before resizing so client limits
            // convert to window limits.
            Size frame = Size.Subtract(form.Size, form.ClientSize);
            // The old minimum is cleared first so it cannot clamp the new client size.
            form.MinimumSize = Size.Empty;
            form.MaximumSize = workingArea.Size;
            // Example: a 1280x720 area, a 16x39 frame and a 1400x800 preference give a 1264x681
            // client. Max(1, ...) keeps it positive when the frame exceeds the area.
            form.ClientSize = new Size(
                Math.Max(1, Math.Min(preferredClientSize.Width, workingArea.Width - frame.Width)),
                Math.Max(1, Math.Min(preferredClientSize.Height, workingArea.Height - frame.Height)));
            // Capped to the working area so the minimum never forces the window off screen.
            form.MinimumSize = new Size(
                Math.Min(workingArea.Width, minimumClientSize.Width + frame.Width),
                Math.Min(workingArea.Height, minimumClientSize.Height + frame.Height));
            form.StartPosition = FormStartPosition.Manual;
            // Centred using the final outer size, so this must follow the sizing above.
            form.Location = new Point(
                workingArea.Left + (workingArea.Width - form.Width) / 2,
                workingArea.Top + (workingArea.Height - form.Height) / 2);
        }

        public void Dispose()
        {
            // Safe to call more than once; fonts are released only on the first call.
            if (_disposed) return;
            _disposed = true;
            _headingFont.Dispose();
            _bodyFont.Dispose();
        }
    }
}
