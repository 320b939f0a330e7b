using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace KeyPress {
/// <summary>
/// Windows raw input for the listener: a hidden window registered for every keyboard with
/// RIDEV_INPUTSINK (heard while another program has focus) and RIDEV_DEVNOTIFY (arrivals and
/// removals). WM_INPUT is read with GetRawInputData into the listener's packet buffer. Created,
/// used and disposed on the UI thread, whose message loop drives the window.
/// </summary>
internal sealed class Win32RawInputHost : IRawInputHost {
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    private readonly HostWindow _window;
    private readonly byte[] _buffer = new byte[RawPacketDecoder.MaxPacketBytes];
    private readonly HashSet<IntPtr> _present = new HashSet<IntPtr>();
    private Action<byte[], int, uint> _onPacket;
    private Action<int, IntPtr> _onDeviceChange;

    public Win32RawInputHost() {
        _window = new HostWindow(this);
        CreateParams cp = new CreateParams();
        cp.Caption = "KeyPress raw input";
        cp.ExStyle = WS_EX_TOOLWINDOW;
        _window.CreateHandle(cp);
    }

    public ulong TickMs { get { return Native.GetTickCount64(); } }

    public bool Register(Action<byte[], int, uint> onPacket, Action<int, IntPtr> onDeviceChange, out string issue) {
        issue = "";
        if (_window.Handle == IntPtr.Zero) { issue = RawInputListener.RegisterFailedCode + ": no window"; return false; }
        // With RIDEV_DEVNOTIFY Windows first announces every keyboard already present; those are
        // not changes, so they are remembered and skipped.
        _present.Clear();
        try {
            foreach (RawKeyboardInfo info in Win32KeyboardDeviceHost.Enumerate(false)) _present.Add(info.Handle);
        } catch (Win32Exception) {
        }
        _onPacket = onPacket;
        _onDeviceChange = onDeviceChange;
        Native.RAWINPUTDEVICE[] devices = new Native.RAWINPUTDEVICE[1];
        devices[0].usUsagePage = Native.HID_USAGE_PAGE_GENERIC;
        devices[0].usUsage = Native.HID_USAGE_GENERIC_KEYBOARD;
        devices[0].dwFlags = Native.RIDEV_INPUTSINK | Native.RIDEV_DEVNOTIFY;
        devices[0].hwndTarget = _window.Handle;
        if (!Native.RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf(typeof(Native.RAWINPUTDEVICE)))) {
            _onPacket = null;
            _onDeviceChange = null;
            issue = RawInputListener.RegisterFailedCode + ": error " + Marshal.GetLastWin32Error();
            return false;
        }
        return true;
    }

    public void Unregister() {
        if (_onPacket == null) return;
        _onPacket = null;
        _onDeviceChange = null;
        // RIDEV_REMOVE requires a null target window.
        Native.RAWINPUTDEVICE[] devices = new Native.RAWINPUTDEVICE[1];
        devices[0].usUsagePage = Native.HID_USAGE_PAGE_GENERIC;
        devices[0].usUsage = Native.HID_USAGE_GENERIC_KEYBOARD;
        devices[0].dwFlags = Native.RIDEV_REMOVE;
        devices[0].hwndTarget = IntPtr.Zero;
        if (!Native.RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf(typeof(Native.RAWINPUTDEVICE))))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public void Dispose() {
        try { Unregister(); } catch (Win32Exception) { }
        if (_window.Handle != IntPtr.Zero) _window.DestroyHandle();
    }

    private void OnInput(IntPtr handle) {
        Action<byte[], int, uint> onPacket = _onPacket;
        if (onPacket == null) return;
        uint messageTime = unchecked((uint)Native.GetMessageTime());
        uint size = (uint)_buffer.Length;
        uint read = Native.GetRawInputData(handle, Native.RID_INPUT, _buffer, ref size, (uint)(8 + 2 * IntPtr.Size));
        // A failed read is handed on as an empty packet, which the decoder refuses: the lost
        // packet may have been a key-up.
        onPacket(_buffer, read == uint.MaxValue ? 0 : (int)read, messageTime);
    }

    private void OnDeviceChange(int change, IntPtr device) {
        Action<int, IntPtr> onDeviceChange = _onDeviceChange;
        if (onDeviceChange == null) return;
        if (change == Native.GIDC_ARRIVAL && !_present.Add(device)) return;
        if (change == Native.GIDC_REMOVAL) _present.Remove(device);
        onDeviceChange(change, device);
    }

    private sealed class HostWindow : NativeWindow {
        private readonly Win32RawInputHost _owner;

        public HostWindow(Win32RawInputHost owner) {
            _owner = owner;
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == Native.WM_INPUT) {
                _owner.OnInput(m.LParam);
            } else if (m.Msg == Native.WM_INPUT_DEVICE_CHANGE) {
                _owner.OnDeviceChange(unchecked((int)m.WParam.ToInt64()), m.LParam);
            }
            // DefWindowProc also releases the raw input data of WM_INPUT.
            base.WndProc(ref m);
        }
    }
}

/// <summary>
/// The Windows keyboard list: GetRawInputDeviceList for the keyboards, RIDI_DEVICENAME for each
/// path, and the HID product string for the name where the device has one.
/// </summary>
internal sealed class Win32KeyboardDeviceHost : IKeyboardDeviceHost {
    public List<RawKeyboardInfo> ListKeyboards() {
        return Enumerate(true);
    }

    public string GetDevicePath(IntPtr device) {
        return Native.ReadDeviceName(device);
    }

    internal static List<RawKeyboardInfo> Enumerate(bool withNames) {
        uint entrySize = (uint)Marshal.SizeOf(typeof(Native.RAWINPUTDEVICELIST));
        Native.RAWINPUTDEVICELIST[] entries = null;
        uint count = 0;
        // A device can arrive between the count and the read; the read is then tried again.
        for (int attempt = 0; attempt < 3; attempt++) {
            uint needed = 0;
            if (Native.GetRawInputDeviceList(null, ref needed, entrySize) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
            entries = new Native.RAWINPUTDEVICELIST[needed];
            count = needed;
            uint got = Native.GetRawInputDeviceList(entries, ref count, entrySize);
            if (got != uint.MaxValue) { count = got; break; }
            int error = Marshal.GetLastWin32Error();
            if (error != 122 || attempt == 2) throw new Win32Exception(error);
        }
        List<RawKeyboardInfo> keyboards = new List<RawKeyboardInfo>();
        for (int index = 0; index < count; index++) {
            if (entries[index].dwType != Native.RIM_TYPEKEYBOARD) continue;
            RawKeyboardInfo info = new RawKeyboardInfo();
            info.Handle = entries[index].hDevice;
            info.Path = Native.ReadDeviceName(info.Handle);
            if (withNames) info.Name = ReadProductName(info.Path);
            keyboards.Add(info);
        }
        return keyboards;
    }

    /// <summary>The HID product string; null for a device that is not HID or has none.</summary>
    private static string ReadProductName(string path) {
        if (string.IsNullOrEmpty(path)) return null;
        try {
            // Access 0 queries the device without reading it, which Windows allows even for the
            // keyboards it holds open itself.
            using (SafeFileHandle file = Native.CreateFile(path, 0, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE, IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero)) {
                if (file.IsInvalid) return null;
                StringBuilder name = new StringBuilder(127);
                if (!Native.HidD_GetProductString(file, name, (uint)(name.Capacity * 2))) return null;
                string value = name.ToString().Trim();
                return value.Length == 0 ? null : value;
            }
        } catch (DllNotFoundException) {
            return null;
        } catch (EntryPointNotFoundException) {
            return null;
        }
    }
}
}
