using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace KeyPress.Tests
{
    /// <summary>
    /// Live mapping end to end, joined as MainForm joins it: the raw input listener (fed by the
    /// stand-in keyboards on a test clock), GestureEngine, ActionDispatcher and ActionRunner, with
    /// the stand-in desktop writing what the actions did. Then the listener's refusals.
    /// </summary>
    public class InputPipelineTests : IDisposable
    {
        private const int HoldMs = 500, DoubleTapMs = 350;

        private ulong _tick = 5000000;
        private readonly StubKeyboards _keys;
        private readonly RawInputListener _raw;
        private readonly string _actionsFile = Path.GetTempFileName();
        private readonly ActionDispatcher _dispatcher;
        private readonly GestureEngine _engine;
        private readonly List<string> _faults = new List<string>();
        private readonly List<string> _gestures = new List<string>();
        private readonly Config _config = new Config();

        public InputPipelineTests()
        {
            _keys = new StubKeyboards(null, () => _tick);
            _raw = new RawInputListener(_keys);
            _raw.OnFault += code => _faults.Add(code);
            StubActionPlatform platform = new StubActionPlatform(_actionsFile);
            _dispatcher = new ActionDispatcher(platform);
            _engine = new GestureEngine(_raw, _dispatcher, platform, new KeyboardInventory(_keys),
                (id, gesture, code) => _gestures.Add(code));

            _config.HoldMs = HoldMs;
            _config.DoubleTapMs = DoubleTapMs;
            _config.Enabled = true;
            _config.DevicePath = StubKeyboards.ExternalPath;
            // End: every gesture mapped. F1: a tap only. A (0x1E) is not mapped.
            KeyMapping end = new KeyMapping { ScanCode = 0x4F, Extended = true, Vk = 0x23, KeyName = "End" };
            end.Tap = new ActionDef("typetext", "hi");
            end.Hold = new ActionDef("sendkeys", "ctrl+a");
            end.DoubleTap = new ActionDef("openurl", "example.com");
            KeyMapping f1 = new KeyMapping { ScanCode = 0x3B, Vk = 0x70, KeyName = "F1" };
            f1.Tap = new ActionDef("openapp", "notepad");
            _config.Mappings.Add(end);
            _config.Mappings.Add(f1);
        }

        public void Dispose()
        {
            _engine.Dispose();
            _dispatcher.Dispose();
            _raw.Dispose();
            File.Delete(_actionsFile);
        }

        private void StartEngine()
        {
            KeyboardDevice external = KeyboardDevices.List(_keys).Find(d => d.Path == StubKeyboards.ExternalPath);
            Assert.True(_engine.Start(_config, external));
        }

        // Each line is a key of the stand-in keyboards; the listener is polled after each, as the
        // UI timer would.
        private void Keys(params string[] lines)
        {
            foreach (string line in lines)
            {
                Assert.True(_keys.Feed(line));
                _raw.Poll();
            }
        }

        private void Wait(int ms)
        {
            _tick += (ulong)ms;
            _raw.Poll();
        }

        // The actions run on the dispatcher's thread; this waits until that many lines are written.
        private string[] Actions(int count)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            string[] lines = new string[0];
            while (DateTime.UtcNow < deadline)
            {
                lines = ReadActions();
                if (lines.Length >= count) break;
                Thread.Sleep(10);
            }
            return lines;
        }

        // Reads while the dispatcher may be writing: Mono refuses a write to a file this process
        // holds open without write sharing (File.ReadAllLines), and the action then fails.
        private string[] ReadActions()
        {
            using (FileStream stream = new FileStream(_actionsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void TapHoldAndDoubleTapOnMappedKeysRunTheirActions()
        {
            StartEngine();
            // F1 has no double-tap, so its tap fires on release.
            Keys("down ext 0x3B", "up ext 0x3B");
            Assert.Equal(new[] { "app notepad.exe" }, Actions(1));

            Wait(100);
            Keys("down ext 0x4F e0");
            Wait(HoldMs + 50);
            Keys("up ext 0x4F e0");
            Assert.Equal("send down:0x11 down:0x41 up:0x41 up:0x11", Actions(2)[1]);

            Wait(100);
            Keys("down ext 0x4F e0", "up ext 0x4F e0");
            Wait(100);
            Keys("down ext 0x4F e0", "up ext 0x4F e0");
            Assert.Equal("url https://example.com", Actions(3)[2]);

            // A single tap waits out the double-tap window before it types.
            Wait(100);
            Keys("down ext 0x4F e0", "up ext 0x4F e0");
            Wait(DoubleTapMs + 50);
            string[] lines = Actions(5);
            Assert.Equal(new[] { "send text:\"h\"", "send text:\"i\"" }, new[] { lines[3], lines[4] });
            Assert.Equal(new[] { "gesture-tap", "gesture-hold", "gesture-double-tap", "gesture-tap" }, _gestures);
            Assert.True(_engine.IsRunning);
        }

        [Fact]
        public void NothingRunsForAnUnmappedKeyOrTheBuiltInKeyboard()
        {
            StartEngine();
            Keys("down ext 0x1E", "up ext 0x1E", "down builtin 0x3B", "up builtin 0x3B");
            Keys("down builtin 0x4F e0");
            Wait(HoldMs + DoubleTapMs);
            Keys("up builtin 0x4F e0");
            // A mapped tap afterwards is the only thing that runs.
            Keys("down ext 0x3B", "up ext 0x3B");
            Assert.Equal(new[] { "app notepad.exe" }, Actions(1));
            Thread.Sleep(100);
            Assert.Single(ReadActions());
            Assert.Equal(new[] { "gesture-tap" }, _gestures);
        }

        [Fact]
        public void MalformedPacketIsRefusedWhileAnInjectedOneIsIgnored()
        {
            StartEngine();
            long generation = _raw.Generation;
            // SendInput output carries no device: skipped without a fault.
            byte[] injected = StubKeyboards.BuildPacket(IntPtr.Zero, 0x1E, false, 0x41, true);
            _keys.Deliver(injected, injected.Length, (uint)_tick);
            _raw.Poll();
            Assert.Empty(_faults);

            Keys("down ext 0x3B");
            byte[] bad = StubKeyboards.BuildPacket(StubKeyboards.ExternalHandle, 0x1E, false, 0x41, true);
            bad[0] = 2;
            _keys.Deliver(bad, bad.Length, (uint)_tick);
            Keys("up ext 0x3B");
            Assert.Equal(new[] { "raw-header-invalid" }, _faults);
            Assert.False(_engine.IsRunning);
            Assert.True(_raw.Generation > generation);
            Assert.Empty(_raw.GetHeldKeys(IntPtr.Zero));
            Assert.Empty(_gestures);
        }

        [Fact]
        public void TimeGoingBackIsRefused()
        {
            Wait(100);
            // A packet stamped before the published watermark.
            byte[] late = StubKeyboards.BuildPacket(StubKeyboards.ExternalHandle, 0x1E, false, 0x41, true);
            _keys.Deliver(late, late.Length, (uint)(_tick - 100));
            _raw.Poll();
            // A system tick that runs backwards.
            _tick -= 1000;
            Keys("down ext 0x1E");
            Assert.Equal(new[] { "input-time-backward", "input-time-sample-backward" }, _faults);
        }

        [Fact]
        public void ReRegisterQuarantinesAHeldKeyUntilItIsReleased()
        {
            Keys("down ext 0x3B");
            long generation = _raw.Generation;
            _raw.ReRegister();
            Assert.Equal(new[] { "input-reregistered" }, _faults);
            RawEvent held = Assert.Single(_raw.GetHeldKeys(StubKeyboards.ExternalHandle));
            Assert.True(held.IsQuarantined);
            Assert.Equal(generation + 1, held.Generation);

            StartEngine();
            Keys("up ext 0x3B");
            Thread.Sleep(100);
            Assert.Empty(ReadActions());
            Keys("down ext 0x3B", "up ext 0x3B");
            Assert.Equal(new[] { "app notepad.exe" }, Actions(1));
        }
    }
}
