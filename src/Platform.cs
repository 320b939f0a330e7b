using System;

namespace KeyPress {
/// <summary>
/// The one place that chooses between the Windows layer and the stand-ins of stubs/. The choice is
/// made once, from the operating system the program runs on: Windows gets Raw Input, the device
/// list of user32 and WindowsActionPlatform; anywhere else gets the stand-in keyboards and the
/// stand-in desktop.
/// </summary>
internal static class Platform {
    private static readonly bool _isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    private static readonly object _gate = new object();
    private static IKeyboardDeviceHost _deviceHost;

    public static bool IsWindows { get { return _isWindows; } }

    public static IActionPlatform CreateActionPlatform() {
        if (_isWindows) return new WindowsActionPlatform();
        return new StubActionPlatform(Environment.GetEnvironmentVariable(StubActionPlatform.EnvironmentVariable));
    }

    /// <summary>
    /// The device list every caller shares: KeyboardDevices, KeyboardInventory and
    /// Native.GetDevicePath. On Windows it is stateless; elsewhere it is the stand-in keyboards,
    /// which also feed the raw input listener.
    /// </summary>
    internal static IKeyboardDeviceHost DeviceHost {
        get {
            lock (_gate) {
                if (_deviceHost == null) {
                    if (_isWindows) _deviceHost = new Win32KeyboardDeviceHost();
                    else _deviceHost = StubKeyboards.Shared;
                }
                return _deviceHost;
            }
        }
    }

    /// <summary>A raw input host for one listener, created on the thread that will own it.</summary>
    internal static IRawInputHost CreateInputHost() {
        if (_isWindows) return new Win32RawInputHost();
        return StubKeyboards.Shared;
    }
}
}
