/*
 * Exercises GestureCore and SendKeysParser. GestureCore turns key down and up events plus clock
 * ticks into Tap, Hold and DoubleTap events. SendKeysParser turns text such as "ctrl+a; wait 700"
 * into steps. Each gesture test builds a fresh core through Core, feeds events with explicit
 * times, and polls Tick; the returned list says what fired and at what time. The parser tests
 * check the steps, the first error, and how key names resolve.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace KeyPress.Tests
{
    /// <summary>
    /// The gesture timing rules (GestureCore) and the send-keys grammar (SendKeysParser) that the
    /// live mapping and the send-keys actions rest on.
    /// </summary>
    public class CoreRulesTests
    {
        private const int Key = 0xCF;      // End (scan 0x4F, extended)
        private const int Other = 0x1E;    // A

        // Hold 500 ms and a double-tap window of 350 ms; Key is mapped, Other is not.
        private static GestureCore Core(bool doubleTap, bool hold = true)
        {
            // The first lambda is a clock fixed at 0, so times come only from the FeedKey and Tick
            // arguments. The first predicate is true for Key only when doubleTap is set, the
            // second for Key always, and the last for Key only when hold is set.
            return new GestureCore(() => 0, id => doubleTap && id == Key, id => id == Key, 500, 350,
                id => hold && id == Key);
        }

        private static string Fired(List<GestureEvent> events)
        {
            List<string> parts = new List<string>();
            // Formats each event as Gesture@time joined by commas, for example "Tap@120", so a
            // whole result compares as one string; an empty list gives "".
            foreach (GestureEvent e in events) parts.Add(e.Gesture + "@" + e.FiredAtMs);
            return string.Join(",", parts);
        }

        [Fact]
        public void TapFiresOnReleaseWhenNoDoubleTapIsMapped()
        {
            GestureCore core = Core(false);
            Assert.Empty(core.FeedKey(Key, true, 0));
            // With no double-tap action there is no window to wait for, so the tap fires at the
            // release time.
            Assert.Equal("Tap@120", Fired(core.FeedKey(Key, false, 120)));
        }

        [Fact]
        public void HoldFiresAtTheThresholdAndTheReleaseFiresNothing()
        {
            GestureCore core = Core(false);
            core.FeedKey(Key, true, 0);
            // 499 is one millisecond short of the 500 ms hold threshold.
            Assert.Empty(core.Tick(499));
            // A late tick reports the time the hold became due.
            Assert.Equal("Hold@500", Fired(core.Tick(650)));
            // Once the hold has fired, the release must not add a tap.
            Assert.Empty(core.FeedKey(Key, false, 900));
        }

        [Fact]
        public void WithoutAHoldActionALongPressIsATap()
        {
            GestureCore core = Core(false, false);
            core.FeedKey(Key, true, 0);
            // The hold predicate is false here, so even 2000 ms down fires nothing on ticks and
            // the release yields a tap.
            Assert.Empty(core.Tick(2000));
            Assert.Equal("Tap@2100", Fired(core.FeedKey(Key, false, 2100)));
        }

        [Fact]
        public void SecondPressInsideTheWindowIsADoubleTap()
        {
            GestureCore core = Core(true);
            core.FeedKey(Key, true, 0);
            Assert.Empty(core.FeedKey(Key, false, 100));
            // The second press comes 200 ms after the release at 100, inside the 350 ms window,
            // and fires on the press itself.
            Assert.Equal("DoubleTap@300", Fired(core.FeedKey(Key, true, 300)));
            Assert.Empty(core.FeedKey(Key, false, 400));
            // A late tick shows that no tap is left pending after the double tap.
            Assert.Empty(core.Tick(5000));
        }

        [Fact]
        public void TapWaitsForTheDoubleTapWindowToClose()
        {
            GestureCore core = Core(true);
            core.FeedKey(Key, true, 0);
            core.FeedKey(Key, false, 100);
            // The window runs from the release: 100 + 350 = 450, so 449 is still inside it and the
            // tap fires at 450.
            Assert.Empty(core.Tick(449));
            Assert.Equal("Tap@450", Fired(core.Tick(450)));
        }

        [Fact]
        public void UnmappedKeysFireNothing()
        {
            GestureCore core = Core(true);
            core.FeedKey(Other, true, 0);
            Assert.Empty(core.FeedKey(Other, false, 100));
            // Other fails the mapped predicate, so neither its events nor later ticks produce
            // anything.
            Assert.Empty(core.Tick(5000));
        }

        [Fact]
        public void TimeGoingBackThrowsAndDropsThePress()
        {
            GestureCore core = Core(false);
            core.FeedKey(Key, true, 100);
            // The release at 50 comes before the press at 100.
            Assert.Throws<InvalidOperationException>(() => core.FeedKey(Key, false, 50));
            // The press was dropped, so its release is of an untracked key.
            Assert.Empty(core.FeedKey(Key, false, 200));
        }

        [Fact]
        public void SequenceParsesIntoCombosAndWaits()
        {
            // Both ";" and "," separate steps, and a trailing separator is allowed. "Control"
            // comes out as "ctrl" and "Esc" as "esc".
            SendKeysParseResult r = SendKeysParser.Parse("Control+Shift+Esc; wait 700, enter;");
            Assert.True(r.Valid);
            Assert.Equal(3, r.Steps.Count);
            Assert.Equal(new[] { "ctrl", "shift" }, r.Steps[0].Modifiers);
            Assert.Equal("esc", r.Steps[0].Key);
            Assert.Equal(SendKeysStepKind.Wait, r.Steps[1].Kind);
            Assert.Equal(700, r.Steps[1].WaitMs);
            Assert.Equal("enter", r.Steps[2].Key);
        }

        [Theory]
        [InlineData("ctrl+a; wait 10001; b", "wait must be 0-10000", 2)]
        [InlineData("ctrl+shift", "needs a key", 1)]
        [InlineData("hyper+a", "unknown modifier: \"hyper\"", 1)]
        [InlineData("a; f13; nosuchkey", "unknown key: \"f13\"", 2)]
        public void FirstInvalidStepStopsTheParse(string text, string error, int steps)
        {
            SendKeysParseResult r = SendKeysParser.Parse(text);
            Assert.False(r.Valid);
            Assert.Equal(error, r.Error);
            Assert.Equal(steps, r.Steps.Count);
        }

        [Fact]
        public void BlankInputIsEmptyNotAnError()
        {
            // Input of only separators and spaces gives no steps: Empty is true, Valid is false,
            // and no Error is set.
            SendKeysParseResult r = SendKeysParser.Parse(" ; , ");
            Assert.True(r.Empty);
            Assert.False(r.Valid);
            Assert.Null(r.Error);
        }

        [Fact]
        public void NavigationKeysResolveAsExtended()
        {
            ushort vk;
            bool extended;
            // "End" in mixed case resolves and comes back with the extended flag set, while f5
            // resolves without it.
            Assert.True(SendKeysParser.TryResolve("End", out vk, out extended));
            Assert.Equal(KeySender.VK_END, vk);
            Assert.True(extended);
            Assert.True(SendKeysParser.TryResolve("f5", out vk, out extended));
            Assert.False(extended);
            // "meta" is accepted as a modifier and gives the left Windows key code.
            Assert.Equal(KeySender.VK_LWIN, SendKeysParser.ModifierVk("meta"));
        }
    }
}
