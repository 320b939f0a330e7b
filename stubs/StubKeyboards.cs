// STAND-IN for Windows Raw Input and the keyboard list (user32 RegisterRawInputDevices,
// WM_INPUT / GetRawInputData, WM_INPUT_DEVICE_CHANGE, GetRawInputDeviceList / RIDI_DEVICENAME,
// GetTickCount64). Used only where the program does not run on Windows (Platform.IsWindows false).
//
// Two virtual keyboards:
//   ext      external USB keyboard, handle 0x1001,
//            path \\?\HID#VID_C0F4&PID_01F5&MI_00#7&1a2b3c4d&0&0000#{884b96c3-56ef-11d1-bc8c-00a0c91405dd}
//   builtin  the machine's own keyboard, handle 0x1002,
//            path \\?\ACPI#PNP0303#4&2f1a7b5&0#{884b96c3-56ef-11d1-bc8c-00a0c91405dd}
// Every key becomes a packet in the real RAWINPUT byte layout (header type 1, size, hDevice, wParam,
// then MakeCode, Flags, Reserved, VKey, Message, ExtraInformation), so the real decoder reads it.
//
// Driving it while the program runs: set KEYPRESS_STUB_KEYS to a file path and append lines to that
// file; the host reads new lines every 15 ms (lines already in the file at start are skipped).
//   down <ext|builtin> <scan> [e0] [vk]    press a key: scan code in hex (0x1E) or decimal, e0 for
//                                          an extended key, vk optional (taken from the US layout)
//   up <ext|builtin> <scan> [e0] [vk]      release it
//   remove <ext|builtin>                   unplug the keyboard (device removal notice)
//   arrive <ext|builtin>                   plug it back in (device arrival notice)
// Blank lines and lines starting with # are ignored. For a hold, wait between the down and up lines.
// Example:  echo "down ext 0x1E" >> $KEYPRESS_STUB_KEYS; sleep 0.8; echo "up ext 0x1E" >> $KEYPRESS_STUB_KEYS
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace KeyPress {
internal sealed class StubKeyboards : IRawInputHost, IKeyboardDeviceHost {
    public const string EnvironmentVariable = "KEYPRESS_STUB_KEYS";
    public static readonly IntPtr ExternalHandle = new IntPtr(0x1001);
    public static readonly IntPtr BuiltInHandle = new IntPtr(0x1002);
    public const string ExternalPath = @"\\?\HID#VID_C0F4&PID_01F5&MI_00#7&1a2b3c4d&0&0000#{884b96c3-56ef-11d1-bc8c-00a0c91405dd}";
    public const string BuiltInPath = @"\\?\ACPI#PNP0303#4&2f1a7b5&0#{884b96c3-56ef-11d1-bc8c-00a0c91405dd}";

    private static readonly object SharedGate = new object();
    private static StubKeyboards _shared;

    private readonly object _gate = new object();
    private readonly Func<ulong> _tick;
    private readonly string _scriptPath;
    private readonly bool[] _plugged = { true, true };
    private Action<byte[], int, uint> _onPacket;
    private Action<int, IntPtr> _onDeviceChange;
    private Timer _reader;
    private long _readOffset;
    private int _reading;

    /// <summary>The instance of a running program, reading the file KEYPRESS_STUB_KEYS names.</summary>
    public static StubKeyboards Shared {
        get {
            lock (SharedGate) {
                if (_shared == null) _shared = new StubKeyboards(Environment.GetEnvironmentVariable(EnvironmentVariable), null);
                return _shared;
            }
        }
    }

    /// <summary>
    /// scriptPath may be null (fed only through Feed). tick null means milliseconds of a
    /// monotonic clock; a test passes its own.
    /// </summary>
    public StubKeyboards(string scriptPath, Func<ulong> tick) {
        _scriptPath = string.IsNullOrEmpty(scriptPath) ? null : scriptPath;
        if (tick == null) {
            Stopwatch watch = Stopwatch.StartNew();
            // Starts well above zero, as a real tick would after boot.
            tick = delegate { return 1000000UL + (ulong)watch.ElapsedMilliseconds; };
        }
        _tick = tick;
        if (_scriptPath != null) {
            try { _readOffset = File.Exists(_scriptPath) ? new FileInfo(_scriptPath).Length : 0L; } catch (IOException) { _readOffset = 0L; }
        }
    }

    public ulong TickMs { get { return _tick(); } }

    public bool Register(Action<byte[], int, uint> onPacket, Action<int, IntPtr> onDeviceChange, out string issue) {
        issue = "";
        lock (_gate) {
            _onPacket = onPacket;
            _onDeviceChange = onDeviceChange;
            if (_scriptPath != null && _reader == null) _reader = new Timer(delegate { ReadScript(); }, null, 15, 15);
        }
        return true;
    }

    public void Unregister() {
        lock (_gate) {
            _onPacket = null;
            _onDeviceChange = null;
        }
    }

    public void Dispose() {
        lock (_gate) {
            _onPacket = null;
            _onDeviceChange = null;
            if (_reader != null) { _reader.Dispose(); _reader = null; }
        }
    }

    public List<RawKeyboardInfo> ListKeyboards() {
        List<RawKeyboardInfo> list = new List<RawKeyboardInfo>();
        lock (_gate) {
            if (_plugged[0]) list.Add(new RawKeyboardInfo { Handle = ExternalHandle, Path = ExternalPath, Name = "Stand-in USB Keypad" });
            if (_plugged[1]) list.Add(new RawKeyboardInfo { Handle = BuiltInHandle, Path = BuiltInPath, Name = null });
        }
        return list;
    }

    public string GetDevicePath(IntPtr device) {
        lock (_gate) {
            if (device == ExternalHandle && _plugged[0]) return ExternalPath;
            if (device == BuiltInHandle && _plugged[1]) return BuiltInPath;
        }
        return null;
    }

    /// <summary>Applies one script line. False (and nothing happens) for a line it cannot read.</summary>
    public bool Feed(string line) {
        if (line == null) return false;
        string text = line.Trim();
        if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal)) return true;
        string[] parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;
        int board = parts[1] == "ext" ? 0 : parts[1] == "builtin" ? 1 : -1;
        if (board < 0) return false;
        IntPtr handle = board == 0 ? ExternalHandle : BuiltInHandle;
        string verb = parts[0];
        if (verb == "remove" || verb == "arrive") {
            bool plug = verb == "arrive";
            Action<int, IntPtr> notify;
            lock (_gate) {
                if (_plugged[board] == plug) return true;
                _plugged[board] = plug;
                notify = _onDeviceChange;
            }
            if (notify != null) notify(plug ? Native.GIDC_ARRIVAL : Native.GIDC_REMOVAL, handle);
            return true;
        }
        if ((verb != "down" && verb != "up") || parts.Length < 3 || parts.Length > 5) return false;
        int scan;
        if (!TryNumber(parts[2], out scan) || scan < 1 || scan > 127) return false;
        bool ext = false;
        int vk = -1;
        for (int index = 3; index < parts.Length; index++) {
            if (parts[index] == "e0") ext = true;
            else if (!TryNumber(parts[index], out vk) || vk < 1 || vk > 0xFE) return false;
        }
        if (vk < 0) vk = UsVk(scan, ext);
        if (vk <= 0) return false;
        lock (_gate) {
            if (!_plugged[board]) return true;
        }
        Press(handle, scan, ext, vk, verb == "down");
        return true;
    }

    /// <summary>Sends one key packet from a keyboard, stamped with the current tick.</summary>
    private void Press(IntPtr device, int scan, bool ext, int vk, bool down) {
        byte[] packet = BuildPacket(device, scan, ext, vk, down);
        Deliver(packet, packet.Length, unchecked((uint)_tick()));
    }

    /// <summary>Hands any bytes to the listener as one WM_INPUT packet.</summary>
    public void Deliver(byte[] bytes, int count, uint messageTime) {
        Action<byte[], int, uint> onPacket;
        lock (_gate) onPacket = _onPacket;
        if (onPacket != null) onPacket(bytes, count, messageTime);
    }

    /// <summary>
    /// RAWINPUT for a keyboard in this process's layout: RAWINPUTHEADER (dwType, dwSize, hDevice,
    /// wParam) then RAWKEYBOARD (MakeCode, Flags with RI_KEY_BREAK 1 and RI_KEY_E0 2, Reserved,
    /// VKey, Message, ExtraInformation).
    /// </summary>
    public static byte[] BuildPacket(IntPtr device, int scan, bool ext, int vk, bool down) {
        int pointer = IntPtr.Size;
        int size = 8 + 2 * pointer + 16;
        byte[] bytes = new byte[size];
        Put32(bytes, 0, 1);
        Put32(bytes, 4, (uint)size);
        PutPointer(bytes, 8, device.ToInt64(), pointer);
        PutPointer(bytes, 8 + pointer, 1, pointer);
        int keyboard = 8 + 2 * pointer;
        Put16(bytes, keyboard, scan);
        Put16(bytes, keyboard + 2, (down ? 0 : 1) | (ext ? 2 : 0));
        Put16(bytes, keyboard + 6, vk);
        Put32(bytes, keyboard + 8, down ? 0x0100u : 0x0101u);
        return bytes;
    }

    private void ReadScript() {
        // Timer callbacks may overlap; one read at a time keeps the lines in order.
        if (Interlocked.Exchange(ref _reading, 1) == 1) return;
        try {
            string[] lines;
            lock (_gate) {
                if (_reader == null) return;
                lines = ReadNewLines();
            }
            foreach (string line in lines) Feed(line);
        } finally {
            Interlocked.Exchange(ref _reading, 0);
        }
    }

    /// <summary>Complete lines appended since the last read; a partial last line waits.</summary>
    private string[] ReadNewLines() {
        try {
            if (!File.Exists(_scriptPath)) return new string[0];
            using (FileStream stream = new FileStream(_scriptPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                if (stream.Length < _readOffset) _readOffset = 0L;
                if (stream.Length == _readOffset) return new string[0];
                stream.Seek(_readOffset, SeekOrigin.Begin);
                byte[] data = new byte[stream.Length - _readOffset];
                int read = 0;
                while (read < data.Length) {
                    int n = stream.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                int end = Array.LastIndexOf(data, (byte)'\n', read - 1);
                if (end < 0) return new string[0];
                _readOffset += end + 1;
                return Encoding.UTF8.GetString(data, 0, end + 1).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        } catch (IOException) {
            return new string[0];
        } catch (UnauthorizedAccessException) {
            return new string[0];
        }
    }

    private static bool TryNumber(string text, out int value) {
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The virtual key raw input reports for a set-1 scan code on a US layout (modifiers as
    /// VK_SHIFT, VK_CONTROL, VK_MENU; the keypad with Num Lock on); 0 when there is none.
    /// </summary>
    private static int UsVk(int scan, bool ext) {
        if (ext) {
            switch (scan) {
                case 0x1C: return 0x0D;
                case 0x1D: return 0x11;
                case 0x35: return 0x6F;
                case 0x38: return 0x12;
                case 0x47: return 0x24;
                case 0x48: return 0x26;
                case 0x49: return 0x21;
                case 0x4B: return 0x25;
                case 0x4D: return 0x27;
                case 0x4F: return 0x23;
                case 0x50: return 0x28;
                case 0x51: return 0x22;
                case 0x52: return 0x2D;
                case 0x53: return 0x2E;
                case 0x5B: return 0x5B;
                case 0x5C: return 0x5C;
                case 0x5D: return 0x5D;
                default: return 0;
            }
        }
        const string row1 = "QWERTYUIOP", row2 = "ASDFGHJKL", row3 = "ZXCVBNM";
        if (scan >= 0x02 && scan <= 0x0A) return '1' + scan - 0x02;
        if (scan == 0x0B) return '0';
        if (scan >= 0x10 && scan <= 0x19) return row1[scan - 0x10];
        if (scan >= 0x1E && scan <= 0x26) return row2[scan - 0x1E];
        if (scan >= 0x2C && scan <= 0x32) return row3[scan - 0x2C];
        if (scan >= 0x3B && scan <= 0x44) return 0x70 + scan - 0x3B;
        if (scan >= 0x47 && scan <= 0x53) {
            int[] pad = { 0x67, 0x68, 0x69, 0x6D, 0x64, 0x65, 0x66, 0x6B, 0x61, 0x62, 0x63, 0x60, 0x6E };
            return pad[scan - 0x47];
        }
        switch (scan) {
            case 0x01: return 0x1B;
            case 0x0C: return 0xBD;
            case 0x0D: return 0xBB;
            case 0x0E: return 0x08;
            case 0x0F: return 0x09;
            case 0x1A: return 0xDB;
            case 0x1B: return 0xDD;
            case 0x1C: return 0x0D;
            case 0x1D: return 0x11;
            case 0x27: return 0xBA;
            case 0x28: return 0xDE;
            case 0x29: return 0xC0;
            case 0x2A: return 0x10;
            case 0x2B: return 0xDC;
            case 0x33: return 0xBC;
            case 0x34: return 0xBE;
            case 0x35: return 0xBF;
            case 0x36: return 0x10;
            case 0x37: return 0x6A;
            case 0x38: return 0x12;
            case 0x39: return 0x20;
            case 0x3A: return 0x14;
            case 0x57: return 0x7A;
            case 0x58: return 0x7B;
            default: return 0;
        }
    }

    private static void Put16(byte[] bytes, int offset, int value) {
        bytes[offset] = (byte)value;
        bytes[offset + 1] = (byte)(value >> 8);
    }

    private static void Put32(byte[] bytes, int offset, uint value) {
        for (int index = 0; index < 4; index++) bytes[offset + index] = (byte)(value >> (8 * index));
    }

    private static void PutPointer(byte[] bytes, int offset, long value, int pointer) {
        for (int index = 0; index < pointer; index++) bytes[offset + index] = (byte)(value >> (8 * index));
    }
}
}
