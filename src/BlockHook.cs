using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace KeyPress {
/// <summary>
/// A WH_KEYBOARD_LL hook, on its own thread, that keeps the selected keyboard's mapped keys away
/// from other programs. The hook is not told which keyboard a key came from, so each call for a
/// mapped key is matched with the raw input packet of the same key, direction and message time,
/// which names the device. Windows makes that packet only after the hook has returned, so a key
/// whose packet is not there yet passes rather than holding all keyboard input up; keeping such
/// keys back needs a WH_KEYBOARD hook in a native DLL. Injected input (the program's own SendInput)
/// always passes. Installs nothing where the program does not run on Windows: the stand-in
/// keyboard's keys reach no other program.
/// </summary>
internal sealed class BlockHook : IDisposable {
    /// <summary>Raw packets older than this are no longer matched with a hook call.</summary>
    private const int RecordLifetimeMs = 250;
    private const int MaxRecords = 64;
    private const int SnapshotIntervalMs = 250;
    private const uint PM_NOREMOVE = 0;

    public static event Action<string> DiagLog;

    private static readonly object PathGate = new object();
    private static readonly Dictionary<IntPtr, string> PathCache = new Dictionary<IntPtr, string>();

    private readonly IKeyboardInputSource _source;
    private readonly Func<Config> _config;
    private readonly object _gate = new object();
    private readonly List<RawRecord> _records = new List<RawRecord>();
    private readonly ManualResetEvent _ready = new ManualResetEvent(false);
    private readonly Native.LowLevelKeyboardProc _proc;
    private HashSet<int> _mapped = new HashSet<int>();
    private string _devicePath;
    private bool _enabled;
    private bool _disposed;
    private int _snapshotTick;
    private Thread _thread;
    private uint _threadId;
    private IntPtr _hook;

    public BlockHook(IKeyboardInputSource source, Func<Config> config) {
        if (source == null) throw new ArgumentNullException("source");
        if (config == null) throw new ArgumentNullException("config");
        _source = source;
        _config = config;
        _proc = HookProc;
        if (!Platform.IsWindows) return;
        TakeSnapshot();
        _source.OnRawKey += OnRawKey;
        _source.OnWatermark += OnWatermark;
        _thread = new Thread(Run);
        _thread.IsBackground = true;
        _thread.Name = "KeyPress.BlockHook";
        _thread.Start();
        _ready.WaitOne(2000);
    }

    /// <summary>Handles can be reused after sleep or unlock, so their paths are looked up again.</summary>
    public static void ClearDevicePathCache() {
        lock (PathGate) PathCache.Clear();
    }

    public void Dispose() {
        lock (_gate) {
            if (_disposed) return;
            _disposed = true;
        }
        if (_thread == null) return;
        try { _source.OnRawKey -= OnRawKey; } catch { }
        try { _source.OnWatermark -= OnWatermark; } catch { }
        if (_threadId != 0) Native.PostThreadMessage(_threadId, (uint)Native.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        _thread.Join(2000);
        _ready.Close();
    }

    /// <summary>The hook thread: installs the hook and pumps messages, which is how hook calls arrive.</summary>
    private void Run() {
        Native.MSG msg;
        // The first PeekMessage gives the thread its message queue, so the quit message can be posted.
        Native.PeekMessage(out msg, IntPtr.Zero, 0, 0, PM_NOREMOVE);
        _threadId = Native.GetCurrentThreadId();
        _hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _proc, Native.GetModuleHandle(null), 0);
        int error = Marshal.GetLastWin32Error();
        _ready.Set();
        if (_hook == IntPtr.Zero) {
            RaiseDiag("keyboard hook not installed: error " + error);
            return;
        }
        try {
            while (Native.GetMessage(out msg, IntPtr.Zero, 0, 0) > 0) { }
        } finally {
            Native.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }

    private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam) {
        if (nCode >= 0) {
            try {
                Native.KBDLLHOOKSTRUCT key = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
                if ((key.flags & Native.LLKHF_INJECTED) == 0 && ShouldBlock(key)) return new IntPtr(1);
            } catch (Exception ex) {
                RaiseDiag("keyboard hook failed: " + ex.Message);
            }
        }
        return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private bool ShouldBlock(Native.KBDLLHOOKSTRUCT key) {
        int scan = (int)key.scanCode;
        if (scan < 1 || scan > 127) return false;
        int id = KeyUtil.MakeId(scan, (key.flags & Native.LLKHF_EXTENDED) != 0);
        bool down = (key.flags & Native.LLKHF_UP) == 0;
        int time = unchecked((int)key.time);
        lock (_gate) {
            if (_disposed || !_enabled || !_mapped.Contains(id)) return false;
            PruneLocked();
            for (int index = 0; index < _records.Count; index++) {
                RawRecord record = _records[index];
                if (record.KeyId != id || record.Down != down || record.Time != time) continue;
                _records.RemoveAt(index);
                return record.Selected;
            }
        }
        return false;
    }

    /// <summary>Owner thread: records which keyboard each key came from.</summary>
    private void OnRawKey(RawEvent value) {
        TakeSnapshot();
        string path = DevicePath(value.Device);
        int id = KeyUtil.MakeId(value.Scan, value.Ext);
        lock (_gate) {
            bool selected = _enabled && _mapped.Contains(id) && path != null
                && string.Equals(path, _devicePath, StringComparison.OrdinalIgnoreCase);
            _records.Add(new RawRecord { KeyId = id, Down = value.Down, Selected = selected, Time = value.Tick, Tick = Environment.TickCount });
            PruneLocked();
        }
    }

    private void OnWatermark(long watermarkMs) {
        if (unchecked(Environment.TickCount - _snapshotTick) >= SnapshotIntervalMs) TakeSnapshot();
    }

    /// <summary>
    /// Owner thread: copies what the hook thread needs from the settings, which only this thread
    /// changes: the selected keyboard, whether mapping is on, and the keys with an action.
    /// </summary>
    private void TakeSnapshot() {
        _snapshotTick = Environment.TickCount;
        HashSet<int> mapped = new HashSet<int>();
        string path = null;
        bool enabled = false;
        try {
            Config config = _config();
            if (config != null) {
                path = config.DevicePath;
                enabled = config.Enabled && !string.IsNullOrEmpty(path) && _source.Generation > 0;
                foreach (KeyMapping mapping in config.Mappings) {
                    if (mapping != null && (IsMapped(mapping.Tap) || IsMapped(mapping.Hold) || IsMapped(mapping.DoubleTap))) mapped.Add(mapping.KeyId);
                }
            }
        } catch (Exception ex) {
            enabled = false;
            RaiseDiag("keyboard hook settings unreadable: " + ex.Message);
        }
        lock (_gate) {
            _mapped = mapped;
            _devicePath = path;
            _enabled = enabled;
        }
    }

    private static bool IsMapped(ActionDef action) {
        return action != null && action.Type != "none" && ActionDef.IsKnownType(action.Type);
    }

    private void PruneLocked() {
        int now = Environment.TickCount;
        int drop = 0;
        while (drop < _records.Count && (unchecked(now - _records[drop].Tick) > RecordLifetimeMs || _records.Count - drop > MaxRecords)) drop++;
        if (drop > 0) _records.RemoveRange(0, drop);
    }

    private static string DevicePath(IntPtr device) {
        lock (PathGate) {
            string path;
            if (PathCache.TryGetValue(device, out path)) return path;
        }
        string found = Native.GetDevicePath(device);
        if (found == null) return null;
        lock (PathGate) PathCache[device] = found;
        return found;
    }

    private static void RaiseDiag(string message) {
        Action<string> handler = DiagLog;
        if (handler == null) return;
        try { handler(message); } catch { }
    }

    private struct RawRecord {
        public int KeyId;
        public bool Down;
        public bool Selected;
        public int Time;
        public int Tick;
    }
}
}
