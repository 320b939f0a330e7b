// STAND-IN for the cross-process named event "KeyPress.Activate" (kernel32 CreateEvent/OpenEvent
// with a name) that Program uses to find a running KeyPress and bring it to the front. Mono keeps
// named events inside one process, so where the program does not run on Windows
// (Platform.IsWindows false) this file carries the signal between processes instead:
//   - the first start holds a lock on the file KeyPress-<user>.lock in the temporary folder;
//   - a later start finds the lock taken, appends a line to KeyPress-<user>.activate and exits;
//   - the first start watches that file and sets its own (in-process) KeyPress.Activate event,
//     which the window's activation listener waits on.
using System;
using System.IO;
using System.Threading;

namespace KeyPress {
internal sealed class StubActivation : IDisposable {
    private readonly FileStream _lock;
    private readonly EventWaitHandle _activate;
    private readonly string _signalPath;
    private readonly Timer _watch;
    private long _seen;

    private StubActivation(FileStream held, EventWaitHandle activate, string signalPath) {
        _lock = held;
        _activate = activate;
        _signalPath = signalPath;
        _seen = Length();
        _watch = new Timer(delegate { Check(); }, null, 200, 200);
    }

    /// <summary>
    /// The relay of the first start, or null when another start holds the lock; that start has
    /// then been signalled.
    /// </summary>
    public static StubActivation Claim(EventWaitHandle activate) {
        string baseName = Path.Combine(Path.GetTempPath(), "KeyPress-" + Environment.UserName);
        FileStream held = new FileStream(baseName + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try {
            held.Lock(0, 1);
        } catch (IOException) {
            held.Dispose();
            File.AppendAllText(baseName + ".activate", "activate\n");
            return null;
        }
        return new StubActivation(held, activate, baseName + ".activate");
    }

    private long Length() {
        try { return File.Exists(_signalPath) ? new FileInfo(_signalPath).Length : 0L; } catch (IOException) { return _seen; }
    }

    private void Check() {
        long now = Length();
        if (now == Interlocked.Exchange(ref _seen, now)) return;
        try { _activate.Set(); } catch (ObjectDisposedException) { }
    }

    public void Dispose() {
        _watch.Dispose();
        try { _lock.Unlock(0, 1); } catch (IOException) { }
        _lock.Dispose();
    }
}
}
