using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace KeyPress {
/// <summary>
/// The system's list of raw-input keyboards, in enumeration order. Win32KeyboardDeviceHost asks
/// user32; the stand-in keyboards of stubs/ answer elsewhere.
/// </summary>
internal interface IKeyboardDeviceHost {
    /// <summary>Every raw-input keyboard; throws when the system refuses the enumeration.</summary>
    List<RawKeyboardInfo> ListKeyboards();

    /// <summary>RIDI_DEVICENAME of a handle, unnormalized, or null when the handle is unknown.</summary>
    string GetDevicePath(IntPtr device);
}

internal sealed class RawKeyboardInfo {
    public IntPtr Handle;
    public string Path;
    /// <summary>The product string, or null when the device has none.</summary>
    public string Name;
}

/// <summary>One row of the keyboard list.</summary>
internal sealed class KeyboardDevice {
    public string Path;
    public IntPtr Handle;
    public string Name;
    /// <summary>"VVVV:PPPP", or "" when the path names no vendor and product.</summary>
    public string VidPid;
    public string Display;
    public bool IsInternal;
    public bool IsSelectable;
}

/// <summary>
/// Builds the keyboard rows. Every keyboard is listed, built-in and unusable ones too; IsInternal
/// marks a built-in (ACPI, PS/2, I2C) keyboard, and IsSelectable a row the engine can bind to: an
/// external keyboard whose path and handle are known and appear on no other row.
/// </summary>
internal static class KeyboardDevices {
    private static readonly Regex UsbVidPid = new Regex(@"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // Bluetooth paths carry the vendor source in the first two digits: VID&02045E_PID&0800.
    private static readonly Regex BluetoothVidPid = new Regex(@"VID&[0-9A-F]{2}([0-9A-F]{4})_PID&([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static volatile string _lastIssue = "";

    /// <summary>The last enumeration failure code, "" when the last one worked.</summary>
    public static string LastIssue { get { return _lastIssue; } }

    /// <summary>The rows, or null when the system refused the enumeration (see LastIssue).</summary>
    public static List<KeyboardDevice> List() {
        return List(Platform.DeviceHost);
    }

    internal static List<KeyboardDevice> List(IKeyboardDeviceHost host) {
        List<RawKeyboardInfo> found;
        try {
            found = host.ListKeyboards();
        } catch (Exception ex) {
            _lastIssue = "devices-enumeration-failed: " + ex.Message;
            return null;
        }
        if (found == null) {
            _lastIssue = "devices-enumeration-failed";
            return null;
        }
        List<KeyboardDevice> rows = new List<KeyboardDevice>();
        Dictionary<string, int> paths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        Dictionary<IntPtr, int> handles = new Dictionary<IntPtr, int>();
        foreach (RawKeyboardInfo info in found) {
            if (info == null) continue;
            KeyboardDevice row = new KeyboardDevice();
            row.Handle = info.Handle;
            row.Path = NormalizePath(info.Path);
            row.VidPid = ParseVidPid(row.Path) ?? "";
            row.IsInternal = IsInternalPath(row.Path);
            row.Name = string.IsNullOrEmpty(info.Name) || info.Name.Trim().Length == 0
                ? (row.IsInternal ? "Built-in keyboard" : "Keyboard")
                : info.Name.Trim();
            row.Display = row.Name + (row.IsInternal ? " (built-in)" : row.VidPid.Length > 0 ? " (" + row.VidPid + ")" : "");
            if (!string.IsNullOrEmpty(row.Path)) paths[row.Path] = paths.ContainsKey(row.Path) ? paths[row.Path] + 1 : 1;
            handles[row.Handle] = handles.ContainsKey(row.Handle) ? handles[row.Handle] + 1 : 1;
            rows.Add(row);
        }
        foreach (KeyboardDevice row in rows) {
            row.IsSelectable = !row.IsInternal && !string.IsNullOrEmpty(row.Path)
                && row.Handle != IntPtr.Zero && row.Handle != new IntPtr(-1)
                && paths[row.Path] == 1 && handles[row.Handle] == 1;
        }
        _lastIssue = "";
        return rows;
    }

    /// <summary>"VVVV:PPPP" in upper case from a USB or Bluetooth HID path, or null.</summary>
    public static string ParseVidPid(string path) {
        if (string.IsNullOrEmpty(path)) return null;
        Match match = UsbVidPid.Match(path);
        if (!match.Success) match = BluetoothVidPid.Match(path);
        if (!match.Success) return null;
        return (match.Groups[1].Value + ":" + match.Groups[2].Value).ToUpperInvariant();
    }

    /// <summary>
    /// One spelling for every path: trimmed, without trailing NULs, and with the "\??\" prefix
    /// older systems return written as "\\?\". Case is kept; every comparison ignores it.
    /// </summary>
    internal static string NormalizePath(string path) {
        if (path == null) return null;
        string value = path.TrimEnd('\0').Trim();
        if (value.StartsWith(@"\??\", StringComparison.Ordinal)) value = @"\\?\" + value.Substring(4);
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// A keyboard with no vendor and product in its path that the firmware enumerates (ACPI, the
    /// PS/2 controller, an I2C HID device) is the machine's own.
    /// </summary>
    internal static bool IsInternalPath(string path) {
        if (string.IsNullOrEmpty(path) || ParseVidPid(path) != null) return false;
        string upper = path.ToUpperInvariant();
        return upper.Contains("ACPI#") || upper.Contains("PNP03") || upper.Contains("I8042")
            || upper.Contains("HID#VEN_");
    }
}

/// <summary>The engine's view of the same enumeration MainForm's list comes from.</summary>
internal sealed class KeyboardInventory : IKeyboardInventory {
    private readonly IKeyboardDeviceHost _host;

    public KeyboardInventory() : this(null) { }

    internal KeyboardInventory(IKeyboardDeviceHost host) {
        _host = host;
    }

    public string LastIssue { get { return KeyboardDevices.LastIssue; } }

    public List<KeyboardDevice> List() {
        List<KeyboardDevice> rows = KeyboardDevices.List(_host ?? Platform.DeviceHost);
        if (rows == null) throw new InvalidOperationException(KeyboardDevices.LastIssue);
        return rows;
    }
}
}
