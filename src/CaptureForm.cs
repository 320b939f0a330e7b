using System;
using System.Drawing;
using System.Windows.Forms;

namespace KeyPress
{
    /// <summary>
    /// The capture dialog of Detect keyboard and Add key. The first fresh key press claims its
    /// keyboard; a CaptureController then follows that keyboard, and the dialog closes with OK
    /// once the key has been released and no key of that keyboard is held. Esc or Cancel closes
    /// it with Cancel. Input events arrive from the source's Poll on the UI thread.
    /// </summary>
    internal sealed class CaptureForm : Form
    {
        // The key confirms on its release; a release stamped in the same millisecond as its press
        // does not count as a press.
        private const int ConfirmHoldMs = 1;

        private readonly IKeyboardInputSource _source;
        private readonly Label _status;
        private CaptureController _capture;
        private IntPtr _device;
        private long _startedAtMs;
        private bool _subscribed;

        public KeyEvent CapturedKey { get; private set; }
        public IntPtr CapturedDevice { get; private set; }

        public CaptureForm(IKeyboardInputSource source, CapturePurpose purpose)
        {
            if (source == null) throw new ArgumentNullException("source");
            _source = source;

            Text = purpose == CapturePurpose.AddKey ? "Add key" : "Detect keyboard";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);
            BackColor = Palette.WindowBg;
            ForeColor = Palette.Text;

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.AutoSize = true;
            layout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            layout.ColumnCount = 1;
            layout.Dock = DockStyle.Fill;

            Label prompt = new Label();
            prompt.AutoSize = true;
            prompt.MaximumSize = new Size(360, 0);
            prompt.Margin = new Padding(0, 0, 0, 8);
            prompt.Text = purpose == CapturePurpose.AddKey
                ? "Press the key you want to add on your external keyboard."
                : "Press any key on the keyboard you want to use for mapping.";

            _status = new Label();
            _status.AutoSize = true;
            _status.MaximumSize = new Size(360, 0);
            _status.Margin = new Padding(0, 0, 0, 12);
            _status.ForeColor = Palette.Text2;
            _status.Text = "Waiting for a key... (Esc or Cancel closes this window)";

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.AutoSize = true;
            cancel.MinimumSize = new Size(88, 30);
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Anchor = AnchorStyles.Right;
            cancel.UseVisualStyleBackColor = true;

            layout.Controls.Add(prompt, 0, 0);
            layout.Controls.Add(_status, 0, 1);
            layout.Controls.Add(cancel, 0, 2);
            Controls.Add(layout);
            CancelButton = cancel;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Presses from before the dialog opened are ignored.
            _startedAtMs = _source.ClockMs;
            _source.OnRawKey += OnRawKey;
            _source.OnWatermark += OnWatermark;
            _source.OnDevicesChanged += OnBindingLost;
            _source.OnFault += OnFault;
            _subscribed = true;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Unsubscribe();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Unsubscribe();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Enter and Space are kept from the focused Cancel button, so the key being captured
        /// cannot press it; Esc still cancels.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Enter || keyData == Keys.Space) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Unsubscribe()
        {
            if (!_subscribed) return;
            _subscribed = false;
            try { _source.OnRawKey -= OnRawKey; } catch { }
            try { _source.OnWatermark -= OnWatermark; } catch { }
            try { _source.OnDevicesChanged -= OnBindingLost; } catch { }
            try { _source.OnFault -= OnFault; } catch { }
        }

        private void OnRawKey(RawEvent e)
        {
            if (!_subscribed) return;
            if (_capture == null)
            {
                if (!e.Down || e.IsRepeat || e.IsQuarantined || e.TimestampMs < _startedAtMs) return;
                Arm(e);
            }

            _capture.Feed(e.Device, e.Generation, e.Scan, e.Ext, e.Vk, e.Down, e.TimestampMs);
            Check();
        }

        // The keyboard of the first press is claimed. Keys it already holds must be released
        // before a press can confirm.
        private void Arm(RawEvent first)
        {
            _device = first.Device;
            _capture = new CaptureController(first.Device, _source.Generation, first.TimestampMs, ConfirmHoldMs);
            System.Collections.Generic.IList<RawEvent> held = _source.GetHeldKeys(first.Device);
            if (held == null) return;
            foreach (RawEvent key in held)
            {
                if (key.Scan != first.Scan || key.Ext != first.Ext) _capture.RequireRelease(key.Scan, key.Ext);
            }
        }

        private void OnWatermark(long watermarkMs)
        {
            if (!_subscribed || _capture == null) return;
            _capture.AdvanceTo(watermarkMs);
            Check();
        }

        private void OnBindingLost()
        {
            if (!_subscribed || _capture == null) return;
            _capture.InvalidateBinding();
            Check();
        }

        private void OnFault(string code)
        {
            OnBindingLost();
        }

        private void Check()
        {
            if (_capture.CanConfirm)
            {
                KeyEvent key = new KeyEvent();
                key.Scan = _capture.Scan;
                key.Ext = _capture.Extended;
                key.Vk = _capture.Vk;
                key.Down = true;
                key.Device = _device;
                key.Generation = _source.Generation;
                CapturedKey = key;
                CapturedDevice = _device;
                Unsubscribe();
                DialogResult = DialogResult.OK;
                return;
            }

            CapturePhase phase = _capture.Phase;
            if (phase == CapturePhase.Cancelled || phase == CapturePhase.TimedOut)
            {
                // The session is over; the next fresh press starts a new one.
                _capture = null;
                _device = IntPtr.Zero;
                _status.Text = "The key was not taken. Press it again.";
            }
            else if (phase == CapturePhase.Holding || phase == CapturePhase.WaitingRelease)
            {
                _status.Text = "Release the key.";
            }
            else if (_capture.HasHeldKeys)
            {
                _status.Text = "Release all keys, then press the key once.";
            }
            else
            {
                _status.Text = "Press the key again.";
            }
        }
    }
}
