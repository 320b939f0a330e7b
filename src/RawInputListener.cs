using System;
using System.Collections.Generic;
using System.Threading;

namespace KeyPress {
/// <summary>
/// What the listener needs of the system: keyboard raw input (heard in the background too, with
/// device notices) and the tick that message times are folded against. Win32RawInputHost is the
/// Windows one; the stand-in keyboards of stubs/ are the other.
/// </summary>
internal interface IRawInputHost : IDisposable {
    /// <summary>Milliseconds since boot (GetTickCount64).</summary>
    ulong TickMs { get; }

    /// <summary>
    /// Starts delivering packets (RAWINPUT bytes, their count, the message time) and device notices
    /// (GIDC_ARRIVAL or GIDC_REMOVAL, the device handle). Either may come on any thread. False,
    /// with an issue code, when the system refuses the registration.
    /// </summary>
    bool Register(Action<byte[], int, uint> onPacket, Action<int, IntPtr> onDeviceChange, out string issue);

    void Unregister();
}

/// <summary>
/// The one keyboard input source. Packets are decoded, timestamped, numbered and queued as they
/// arrive (any thread, under the ingress lock); Poll, on the owner thread, delivers them in order,
/// then the device notices, then the watermark. Anything that breaks trust in the stream starts a
/// new generation with every held key quarantined.
/// </summary>
internal sealed class RawInputListener : IKeyboardInputSource {
    public const string ReRegisteredCode = "input-reregistered";
    public const string DisposedCode = "input-source-disposed";
    public const string DevicesChangedCode = "input-devices-changed";
    public const string RegisterFailedCode = "input-register-failed";

    /// <summary>
    /// The watermark is published this far behind the sampled tick, so a packet stamped just
    /// before the sample but read just after it is not refused as going back in time.
    /// </summary>
    public const int WatermarkLagMs = 16;

    public static event Action<string> DiagLog;

    public event Action<RawEvent> OnRawKey;
    public event Action<long> OnWatermark;
    public event Action OnDevicesChanged;
    public event Action<string> OnFault;

    private readonly IRawInputHost _host;
    private readonly object _gate = new object();
    private readonly List<Pending> _queue = new List<Pending>();
    private readonly HashSet<string> _reportedIgnores = new HashSet<string>();
    private InputClock _clock = new InputClock();
    private InputHeldKeys _held = new InputHeldKeys();
    private long _generation;
    private long _generationCounter;
    private long _sequence;
    private bool _registered;
    private bool _disposed;
    private bool _polling;

    public RawInputListener() : this(Platform.CreateInputHost()) { }

    internal RawInputListener(IRawInputHost host) {
        if (host == null) throw new ArgumentNullException("host");
        _host = host;
        string issue = Register();
        if (issue != null) RaiseDiag("raw input registration failed: " + issue);
    }

    public long ClockMs { get { lock (_gate) return _clock.ClockMs; } }

    public long Generation { get { return Interlocked.Read(ref _generation); } }

    /// <summary>Keys held as delivered so far; IntPtr.Zero selects every device.</summary>
    public IList<RawEvent> GetHeldKeys(IntPtr device) {
        return _held.GetHeldKeys(device);
    }

    /// <summary>
    /// Registers again under a new generation. Packets still queued only update the held keys,
    /// and every held key is quarantined until it is released.
    /// </summary>
    public void ReRegister() {
        if (_disposed) return;
        lock (_gate) _registered = false;
        try { _host.Unregister(); } catch (Exception ex) { RaiseDiag("raw input unregister failed: " + ex.Message); }
        List<Pending> leftovers = Drain();
        string issue = Register();
        ObserveUndelivered(leftovers, 0, Generation);
        _held.Quarantine(Generation);
        RaiseFault(issue == null ? ReRegisteredCode : issue);
    }

    public void Poll() {
        if (_disposed || _polling) return;
        _polling = true;
        try {
            List<Pending> drained;
            long generation;
            long watermark = -1;
            string clockIssue = null;
            lock (_gate) {
                drained = new List<Pending>(_queue);
                _queue.Clear();
                generation = _generation;
                if (_registered) {
                    long sampled;
                    string issue;
                    if (!_clock.TrySample(_host.TickMs, out sampled, out issue)) {
                        clockIssue = issue;
                    } else {
                        long mark = Math.Max(Math.Max(sampled - WatermarkLagMs, 0L), _clock.LastEventMs);
                        if (_clock.TryWatermark(mark, out issue)) watermark = _clock.ClockMs;
                        else if (issue.Length > 0) clockIssue = issue;
                    }
                }
            }
            string fault = null;
            bool devicesChanged = false, removedHeld = false;
            for (int index = 0; index < drained.Count; index++) {
                Pending item = drained[index];
                if (item.Fault != null) {
                    // Everything after a refused packet only updates the held keys: the packet
                    // may have been a key-up, so the rest of this generation is not trusted.
                    fault = item.Fault;
                    ObserveUndelivered(drained, index + 1, generation);
                    break;
                }
                if (item.Change != 0) {
                    devicesChanged = true;
                    if (item.Change == Native.GIDC_REMOVAL && DropDevice(item.Device)) removedHeld = true;
                    continue;
                }
                RawEvent value = item.Event;
                if (value.Generation != Generation) {
                    // Stamped before a re-registration: it only updates the held keys.
                    ObserveUndelivered(drained.GetRange(index, 1), 0, Generation);
                    continue;
                }
                string issue;
                if (!_held.TryObserve(ref value, out issue)) {
                    fault = issue;
                    ObserveUndelivered(drained, index + 1, generation);
                    break;
                }
                Raise(OnRawKey, value);
            }
            if (fault == null) fault = clockIssue;
            if (devicesChanged) {
                Raise(OnDevicesChanged);
                if (removedHeld) RaiseFault(DevicesChangedCode);
            }
            if (fault != null) {
                BreakTrust(fault);
                return;
            }
            if (watermark >= 0 && generation == Generation) Raise(OnWatermark, watermark);
        } finally {
            _polling = false;
        }
    }

    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        lock (_gate) {
            _registered = false;
            _queue.Clear();
            Interlocked.Exchange(ref _generation, 0L);
        }
        try { _host.Unregister(); } catch { }
        try { _host.Dispose(); } catch { }
        RaiseFault(DisposedCode);
    }

    /// <summary>Null on success, else the issue code; the generation is then 0.</summary>
    private string Register() {
        lock (_gate) {
            string issue;
            _registered = true;
            _reportedIgnores.Clear();
            Interlocked.Exchange(ref _generation, ++_generationCounter);
            // A failed first sample (the tick went back or jumped 2^31 ms) leaves only a fresh clock.
            if (!_clock.BeginGeneration(_host.TickMs, out issue)) {
                _clock = new InputClock();
                _clock.BeginGeneration(_host.TickMs, out issue);
            }
        }
        string refusal;
        bool registered;
        try {
            registered = _host.Register(OnPacket, OnDeviceChange, out refusal);
        } catch (Exception ex) {
            registered = false;
            refusal = RegisterFailedCode + ": " + ex.Message;
        }
        if (registered) return null;
        lock (_gate) {
            _registered = false;
            _queue.Clear();
            Interlocked.Exchange(ref _generation, 0L);
        }
        return string.IsNullOrEmpty(refusal) ? RegisterFailedCode : refusal;
    }

    /// <summary>Ingress: runs on whatever thread the host delivers on.</summary>
    private void OnPacket(byte[] bytes, int count, uint messageTime) {
        string ignored = null;
        lock (_gate) {
            if (!_registered) return;
            RawEvent value;
            string issue;
            if (!RawPacketDecoder.TryDecode(bytes, count, IntPtr.Size, out value, out issue)) {
                if (!RawPacketDecoder.IsIgnoredIssue(issue)) RefuseLocked(issue);
                else if (_reportedIgnores.Add(issue)) ignored = issue;
            } else {
                long timestamp;
                // The tick is read inside the lock, so samples never go back between threads.
                if (!_clock.TryTimestamp(messageTime, _host.TickMs, out timestamp, out issue)) {
                    RefuseLocked(issue);
                } else {
                    value.Tick = unchecked((int)messageTime);
                    value.TimestampMs = timestamp;
                    value.Generation = _generation;
                    value.Sequence = ++_sequence;
                    _queue.Add(new Pending { Event = value });
                }
            }
        }
        if (ignored != null) RaiseDiag("raw input ignored: " + ignored);
    }

    private void OnDeviceChange(int change, IntPtr device) {
        if (change != Native.GIDC_ARRIVAL && change != Native.GIDC_REMOVAL) return;
        lock (_gate) {
            if (!_registered) return;
            _queue.Add(new Pending { Change = change, Device = device });
        }
    }

    /// <summary>
    /// Events stamped before the refusal become stale, so nothing from before it can be accepted
    /// after it.
    /// </summary>
    private void RefuseLocked(string issue) {
        _clock.Revoke();
        _queue.Add(new Pending { Fault = issue });
    }

    private List<Pending> Drain() {
        lock (_gate) {
            List<Pending> drained = new List<Pending>(_queue);
            _queue.Clear();
            return drained;
        }
    }

    /// <summary>
    /// Starts a new generation after a refusal: what is still queued only updates the held keys,
    /// every held key is quarantined, and the fault is raised.
    /// </summary>
    private void BreakTrust(string fault) {
        lock (_gate) {
            if (_registered) {
                string issue;
                Interlocked.Exchange(ref _generation, ++_generationCounter);
                if (!_clock.BeginGeneration(_host.TickMs, out issue)) {
                    _clock = new InputClock();
                    _clock.BeginGeneration(_host.TickMs, out issue);
                }
            }
        }
        ObserveUndelivered(Drain(), 0, Generation);
        _held.Quarantine(Generation);
        RaiseFault(fault);
    }

    /// <summary>
    /// Keeps the held keys true for packets that are not delivered. A press among them is held
    /// quarantined in the given generation; a release still frees its key.
    /// </summary>
    private void ObserveUndelivered(List<Pending> items, int start, long generation) {
        for (int index = start; index < items.Count; index++) {
            Pending item = items[index];
            if (item.Fault != null) continue;
            if (item.Change != 0) {
                if (item.Change == Native.GIDC_REMOVAL) DropDevice(item.Device);
                continue;
            }
            RawEvent value = item.Event;
            value.Generation = generation;
            value.IsQuarantined = true;
            string issue;
            _held.TryObserve(ref value, out issue);
        }
    }

    /// <summary>
    /// InputHeldKeys cannot forget one device, so it is rebuilt from the keys of the others, in
    /// their order. True when the removed device had keys held.
    /// </summary>
    private bool DropDevice(IntPtr device) {
        IList<RawEvent> held = _held.GetHeldKeys(IntPtr.Zero);
        bool had = false;
        InputHeldKeys rebuilt = new InputHeldKeys();
        foreach (RawEvent entry in held) {
            if (entry.Device == device) { had = true; continue; }
            RawEvent copy = entry;
            string issue;
            rebuilt.TryObserve(ref copy, out issue);
        }
        if (had) _held = rebuilt;
        return had;
    }

    private void RaiseFault(string code) {
        Action<string> handler = OnFault;
        if (handler == null) return;
        foreach (Delegate item in handler.GetInvocationList()) {
            try { ((Action<string>)item)(code); } catch (Exception ex) { RaiseDiag("raw input fault handler failed: " + ex.Message); }
        }
    }

    private void Raise<T>(Action<T> handler, T value) {
        if (handler == null) return;
        foreach (Delegate item in handler.GetInvocationList()) {
            try { ((Action<T>)item)(value); } catch (Exception ex) { RaiseDiag("raw input handler failed: " + ex.Message); }
        }
    }

    private void Raise(Action handler) {
        if (handler == null) return;
        foreach (Delegate item in handler.GetInvocationList()) {
            try { ((Action)item)(); } catch (Exception ex) { RaiseDiag("raw input handler failed: " + ex.Message); }
        }
    }

    private static void RaiseDiag(string message) {
        Action<string> handler = DiagLog;
        if (handler == null) return;
        try { handler(message); } catch { }
    }

    private struct Pending {
        public RawEvent Event;
        public string Fault;
        public int Change;
        public IntPtr Device;
    }
}
}
