/*
 * Turns per-key press and release events into Tap, Hold and DoubleTap gestures by keeping a small
 * state record for each mapped key that is pressed or awaiting a second press. Each FeedKey first
 * advances logical time, firing every pending deadline up to that moment, and only then applies
 * the new edge. Tick advances time without a key edge. An exception from the clock, an arithmetic
 * overflow, a backwards clock or the key limit clears all state before it is rethrown.
 */
using System;
using System.Collections.Generic;

namespace KeyPress
{
    // Transport-independent state machine. Feed logical, monotonically nondecreasing
    // timestamps (milliseconds). Results are sorted by deadline, then key id.
    internal class GestureCore
    {
        /// <summary>
        /// Caps the dictionary so that a flood of distinct mapped keys throws and resets instead of
        /// growing without bound.
        /// </summary>
        private const int MaxTrackedKeys = 256;
        private readonly Func<long> _clock;
        private readonly Func<int, bool> _hasDoubleTap, _hasAnyMapping;
        private readonly Func<int, bool> _hasHold;
        private readonly int _holdMs, _doubleTapMs;
        private readonly Dictionary<int, KeyState> _states = new Dictionary<int, KeyState>();
        /// <summary>
        /// Stays false until the first time is accepted and again after Reset, so that the first
        /// timestamp is never compared against the zero left in _lastAtMs.
        /// </summary>
        private bool _hasTime;
        private long _lastAtMs;

        public GestureCore(Func<long> clock, Func<int, bool> hasDoubleTap, Func<int, bool> hasAnyMapping,
            int holdMs, int doubleTapMs, Func<int, bool> hasHold = null)
        {
            if (clock == null) throw new ArgumentNullException("clock");
            if (hasDoubleTap == null) throw new ArgumentNullException("hasDoubleTap");
            if (hasAnyMapping == null) throw new ArgumentNullException("hasAnyMapping");
            if (holdMs <= 0) throw new ArgumentOutOfRangeException("holdMs");
            if (doubleTapMs <= 0) throw new ArgumentOutOfRangeException("doubleTapMs");
            _clock = clock;
            _hasDoubleTap = hasDoubleTap;
            _hasAnyMapping = hasAnyMapping;
            _hasHold = hasHold;
            _holdMs = holdMs;
            _doubleTapMs = doubleTapMs;
        }

        /// <summary>
        /// A clock failure also drops all key state, so callers see the same reset as for any other
        /// failure.
        /// </summary>
        private long ReadClock()
        {
            try { return _clock(); }
            catch { Reset(); throw; }
        }

        public List<GestureEvent> FeedKey(int keyId, bool down)
        {
            return FeedKey(keyId, down, ReadClock());
        }

        public List<GestureEvent> FeedKey(int keyId, bool down, long atMs)
        {
            try
            {
                // Deadlines are fired before the edge. For example, with holdMs 500, a release at
                // 600 first emits Hold at 500 and marks the key consumed, so the release then
                // emits nothing.
                List<GestureEvent> results = AdvanceTo(atMs, "atMs");
                KeyState state;
                if (!_states.TryGetValue(keyId, out state))
                {
                    // Releases of untracked keys and presses of unmapped keys are ignored.
                    if (!down || !_hasAnyMapping(keyId)) return results;
                    if (_states.Count >= MaxTrackedKeys)
                        throw new InvalidOperationException(
                            "Gesture tracked-state limit exceeded; state cancelled.");
                    bool doubleTap = _hasDoubleTap(keyId);
                    // With no hold predicate, every mapped key gets a hold deadline; checked makes
                    // an overflowing sum throw and reset.
                    long? deadline = _hasHold == null || _hasHold(keyId) ? checked(atMs + _holdMs) : (long?)null;
                    _states.Add(keyId, new KeyState
                    {
                        Down = true, DoubleTapAtPress = doubleTap, Deadline = deadline
                    });
                }
                else if (down)
                {
                    // A repeated press while the key is already down, such as auto-repeat, changes
                    // nothing.
                    if (state.Down) return results;
                    state.Down = true;
                    // The key is down again only while it waits for a second press, so this press
                    // is the double tap. Clearing the deadline keeps a Hold from also firing.
                    state.Consumed = true;
                    state.Deadline = null;
                    results.Add(new GestureEvent
                    {
                        KeyId = keyId, Gesture = Gesture.DoubleTap, FiredAtMs = atMs
                    });
                }
                else if (state.Down)
                {
                    state.Down = false;
                    // A key already reported as Hold or DoubleTap needs no further event on
                    // release.
                    if (state.Consumed)
                        _states.Remove(keyId);
                    else if (state.DoubleTapAtPress)
                        state.Deadline = checked(atMs + _doubleTapMs);
                    else
                    {
                        _states.Remove(keyId);
                        results.Add(new GestureEvent
                        {
                            KeyId = keyId, Gesture = Gesture.Tap, FiredAtMs = atMs
                        });
                    }
                }
                return results;
            }
            catch { Reset(); throw; }
        }

        public List<GestureEvent> Tick()
        {
            return Tick(ReadClock());
        }

        public List<GestureEvent> Tick(long watermarkMs)
        {
            try { return AdvanceTo(watermarkMs, "watermarkMs"); }
            catch { Reset(); throw; }
        }

        private List<GestureEvent> AdvanceTo(long atMs, string parameterName)
        {
            if (atMs < 0)
                throw new ArgumentOutOfRangeException(parameterName,
                    "Logical time must be nonnegative.");
            if (_hasTime && atMs < _lastAtMs)
                throw new InvalidOperationException("Gesture clock moved backwards; state cancelled.");
            _hasTime = true;
            _lastAtMs = atMs;
            List<GestureEvent> results = new List<GestureEvent>();
            foreach (KeyValuePair<int, KeyState> pair in _states)
            {
                KeyState state = pair.Value;
                // A deadline equal to the current time fires. Pressing at 0 and releasing at
                // exactly 500 yields Hold, not Tap.
                if (state.Deadline.HasValue && state.Deadline.Value <= atMs)
                {
                    results.Add(new GestureEvent
                    {
                        KeyId = pair.Key,
                        Gesture = state.Down ? Gesture.Hold : Gesture.Tap,
                        FiredAtMs = state.Deadline.Value
                    });
                }
            }
            // Sorting makes the output independent of dictionary enumeration order.
            results.Sort(delegate(GestureEvent a, GestureEvent b)
            {
                int ds = a.FiredAtMs.CompareTo(b.FiredAtMs);
                return ds != 0 ? ds : a.KeyId.CompareTo(b.KeyId);
            });
            // State changes happen in a second loop because modifying _states while enumerating it
            // would throw.
            foreach (GestureEvent e in results)
            {
                KeyState state = _states[e.KeyId];
                // Keys that are still down stay tracked but consumed, while released keys whose
                // double-tap window ran out are removed.
                if (state.Down) { state.Consumed = true; state.Deadline = null; }
                else _states.Remove(e.KeyId);
            }
            return results;
        }

        /// <summary>
        /// Also forgets the last time, so any nonnegative time is accepted afterwards.
        /// </summary>
        public void Reset()
        {
            _states.Clear();
            _hasTime = false;
            _lastAtMs = 0;
        }

        /// <summary>
        /// Exists only while a mapped key is down or awaiting a second press.
        /// </summary>
        private class KeyState
        {
            public bool Down;
            public bool Consumed;
            public bool DoubleTapAtPress;
            /// <summary>
            /// Holds the hold deadline while the key is down, the double-tap deadline while it is
            /// up, and null when nothing is pending.
            /// </summary>
            public long? Deadline;
        }
    }
}
