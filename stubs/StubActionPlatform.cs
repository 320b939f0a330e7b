// STAND-IN for the Windows desktop that WindowsActionPlatform acts on (GetForegroundWindow,
// GetGUIThreadInfo, SendInput, the shell's open verb for programs and websites). Used only where
// the program does not run on Windows (Platform.IsWindows false).
//
// The foreground is one virtual window of another process, always focused, so every gesture has a
// valid target. Everything the program would do to the desktop is accepted and written, one line
// each, to the file KEYPRESS_STUB_ACTIONS names (nothing is written when it is unset):
//   send text:"hi" down:0x11 down:0x41 up:0x41 up:0x11    one SendInput batch, in order: typed
//                                                         characters (Unicode input) run together
//                                                         as text:"...", virtual keys as
//                                                         down:/up: with their hex code
//                                                         (+e0 for an extended key)
//   app <program>                                         an open-app request
//   url <address>                                         an open-URL request
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace KeyPress {
internal sealed class StubActionPlatform : IActionPlatform {
    public const string EnvironmentVariable = "KEYPRESS_STUB_ACTIONS";
    private static readonly IntPtr ForegroundWindow = new IntPtr(0x2001);
    private static readonly IntPtr FocusWindow = new IntPtr(0x2002);

    private readonly object _gate = new object();
    private readonly string _logPath;
    private readonly uint _processId;

    /// <summary>logPath may be null: the requests are then accepted and written nowhere.</summary>
    public StubActionPlatform(string logPath) {
        _logPath = string.IsNullOrEmpty(logPath) ? null : logPath;
        uint own;
        using (Process current = Process.GetCurrentProcess()) own = (uint)current.Id;
        // The virtual window belongs to some other process.
        _processId = own == 4242u ? 4243u : 4242u;
    }

    public long ClockMs { get { return (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency)); } }

    public ActionTarget CaptureTarget() {
        return new ActionTarget(ForegroundWindow, FocusWindow, _processId);
    }

    public bool IsCurrentTarget(ActionTarget target) {
        return target.IsValid && target.Equals(CaptureTarget());
    }

    public uint SendInputs(Native.INPUT[] inputs) {
        if (inputs == null || inputs.Length == 0) return 0;
        StringBuilder line = new StringBuilder("send");
        StringBuilder text = null;
        foreach (Native.INPUT input in inputs) {
            Native.KEYBDINPUT key = input.data.ki;
            bool up = (key.dwFlags & Native.KEYEVENTF_KEYUP) != 0;
            if ((key.dwFlags & Native.KEYEVENTF_UNICODE) != 0) {
                if (up) continue;
                if (text == null) text = new StringBuilder();
                text.Append((char)key.wScan);
                continue;
            }
            FlushText(line, ref text);
            line.Append(up ? " up:0x" : " down:0x").Append(key.wVk.ToString("X2"));
            if ((key.dwFlags & Native.KEYEVENTF_EXTENDEDKEY) != 0) line.Append("+e0");
        }
        FlushText(line, ref text);
        Write(line.ToString());
        return (uint)inputs.Length;
    }

    public ActionRequestResult OpenApplication(string path) {
        string normalized;
        if (ActionRunner.ClassifyApplication(path, out normalized) == ApplicationForm.Unsupported) return new ActionRequestResult(false);
        Write("app " + normalized);
        return new ActionRequestResult(true);
    }

    public ActionRequestResult OpenWebsite(string url) {
        string normalized = ActionRunner.NormalizeUrl(url);
        if (normalized == null) return new ActionRequestResult(false);
        Write("url " + normalized);
        return new ActionRequestResult(true);
    }

    private static void FlushText(StringBuilder line, ref StringBuilder text) {
        if (text == null) return;
        line.Append(" text:\"").Append(text.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n")).Append('"');
        text = null;
    }

    private void Write(string line) {
        if (_logPath == null) return;
        lock (_gate) File.AppendAllText(_logPath, line + "\n", new UTF8Encoding(false));
    }
}
}
