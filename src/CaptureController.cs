using System;

namespace KeyPress
{
    // One armed capture session: exact device/generation identity, the active capture
    // phase and the monotonic input watermark.
    internal sealed class CaptureController
    {
        private readonly IntPtr _device;
        private readonly long _generation;
        private readonly long _startedAtMs;
        private readonly int _requiredHoldMs;
        private readonly int _timeoutMs;
        // Per-key state: 0 untouched, 1 physically held, 2 quarantined from confirmation.
        private readonly byte[] _keys = new byte[256];
        private int _quarantined;
        private int _heldCount;
        private int _key = -1;
        private int _vk;
        private long _downAtMs;
        private long _nowMs;

        public CapturePhase Phase { get; private set; }

        public bool HasHeldKeys { get { return _heldCount != 0; } }
        public bool CanConfirm { get { return Phase == CapturePhase.Ready && !HasHeldKeys; } }
        /// <summary>
        /// These report nothing until the key is confirmed and every key has been released.
        /// </summary>
        public int Scan { get { return CanConfirm ? (_key & 0x7F) : 0; } }
        public bool Extended { get { return CanConfirm && (_key & 0x80) != 0; } }
        public int Vk { get { return CanConfirm ? _vk : 0; } }

        public int RemainingHoldMs
        {
            get
            {
                if (Phase == CapturePhase.Waiting) return _requiredHoldMs;
                if (Phase != CapturePhase.Holding) return 0;
                // Example: hold 5000, down at 1000, now 3500 gives 2500.
                return (int)(_requiredHoldMs - (_nowMs - _downAtMs));
            }
        }

        public CaptureController(IntPtr exactDevice, long bindingGeneration, long startedAtMs,
            int requiredHoldMs = 5000, int timeoutMs = 40000)
        {
            if (startedAtMs < 0) throw new ArgumentOutOfRangeException("startedAtMs");
            if (requiredHoldMs <= 0) throw new ArgumentOutOfRangeException("requiredHoldMs");
            if (timeoutMs <= 0) throw new ArgumentOutOfRangeException("timeoutMs");
            _device = exactDevice;
            _generation = bindingGeneration;
            _startedAtMs = _nowMs = startedAtMs;
            _requiredHoldMs = requiredHoldMs;
            _timeoutMs = timeoutMs;
            // A zero or -1 handle, or a non-positive generation, starts the session Cancelled, so
            // every Feed is ignored.
            Phase = (exactDevice == IntPtr.Zero || exactDevice == new IntPtr(-1)
                || bindingGeneration <= 0)
                ? CapturePhase.Cancelled : CapturePhase.Waiting;
        }

        public void Feed(IntPtr device, long generation, int scan, bool extended, int vk,
            bool down, long atMs)
        {
            // The watermark advances before the device filter, so input from other devices still
            // drives the timeout and the monotonic check. A release at exactly down + hold is
            // first promoted to WaitingRelease and then confirms.
            AdvanceTo(atMs);
            if (Phase == CapturePhase.Cancelled || Phase == CapturePhase.TimedOut) return;
            if (device != _device) return;                  // only the exact claimed device counts
            if (generation != _generation || !KeyMetadata.IsValid(scan, extended, vk))
            { Cancel(); return; }
            int k = scan | (extended ? 0x80 : 0);
            // The low byte defines one physical key. Conflicting VK metadata for the
            // candidate position is invalid.
            if (k == _key && vk != _vk) { Cancel(); return; }
            if (down)
            {
                // Repeated downs of a held key are ignored, so each key counts once in _heldCount.
                if (_keys[k] != 0) return;                  // duplicate press of a tracked key
                _keys[k] = 1;
                _heldCount++;
                // Extra presses after confirmation count as held and block CanConfirm until they
                // are released.
                if (Phase == CapturePhase.Ready) return;    // confirmed: further counted keys
                if (_quarantined != 0)                      // only strictly sequential keys
                { _keys[k] = 2; _quarantined++; return; }   // confirm; overlapping input blocks
                // With nothing quarantined, a new press becomes the candidate and restarts the
                // hold, even if an earlier candidate is still held.
                _key = k; _vk = vk; _downAtMs = _nowMs;
                Phase = CapturePhase.Holding;
                return;
            }
            byte was = _keys[k];
            if (was == 0) return;                           // ignored or never tracked
            _keys[k] = 0;
            _heldCount--;
            if (was == 2) { _quarantined--; return; }       // quarantined releases cannot unblock
            if (Phase == CapturePhase.Ready || k != _key) return;
            if (Phase == CapturePhase.WaitingRelease)
            { Phase = CapturePhase.Ready; return; }         // released after the full hold: confirm
            // Released before the hold completed: the candidate is dropped and waiting starts
            // over.
            ForgetCandidate();
            Phase = CapturePhase.Waiting;
        }

        // A non-monotonic stream is invalid rather than merely early: reject it and never
        // confirm from the timestamp. The total time limit turns waiting into a timeout.
        public void AdvanceTo(long inputWatermarkMs)
        {
            if (Phase == CapturePhase.Cancelled || Phase == CapturePhase.TimedOut) return;
            if (inputWatermarkMs < _nowMs) { Cancel(); return; }
            _nowMs = inputWatermarkMs;
            // Timeout is checked first, so it wins over a hold completing at the same watermark;
            // it also ends a Ready session that has not been read.
            if (_nowMs - _startedAtMs >= _timeoutMs) { Stop(CapturePhase.TimedOut); return; }
            if (Phase == CapturePhase.Holding && _nowMs - _downAtMs >= _requiredHoldMs)
                Phase = CapturePhase.WaitingRelease;
        }

        // Rearm: every held key and the given key are quarantined, so a press still held
        // cannot confirm immediately.
        public void RequireRelease(int scan, bool extended)
        {
            if (Phase == CapturePhase.Cancelled || Phase == CapturePhase.TimedOut) return;
            if (!ValidScan(scan)) { Cancel(); return; }
            int i;
            for (i = 0; i < _keys.Length; i++)
                if (_keys[i] == 1) { _keys[i] = 2; _quarantined++; }
            int k = scan | (extended ? 0x80 : 0);
            // An untracked given key is counted as held, so new presses stay quarantined until its
            // release arrives.
            if (_keys[k] == 0) { _keys[k] = 2; _quarantined++; _heldCount++; }
            ForgetCandidate();
            Phase = CapturePhase.Waiting;
        }

        /// <summary>
        /// TimedOut is final; Cancel never overwrites it.
        /// </summary>
        public void Cancel() { if (Phase != CapturePhase.TimedOut) Stop(CapturePhase.Cancelled); }
        public void InvalidateBinding() { Cancel(); }

        private void ForgetCandidate() { _key = -1; _vk = 0; _downAtMs = 0; }

        private void Stop(CapturePhase phase)
        {
            ForgetCandidate();
            Array.Clear(_keys, 0, _keys.Length);
            _quarantined = 0;
            _heldCount = 0;
            Phase = phase;
        }

        /// <summary>
        /// Keeps the slot index within 0..255.
        /// </summary>
        private static bool ValidScan(int scan) { return scan > 0 && scan <= 0x7F; }
    }
}
