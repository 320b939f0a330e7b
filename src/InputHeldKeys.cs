/*
 * Tracks which keys are currently down on each device, keyed by scan code and extended flag, and
 * rewrites each incoming event against that record. A press of an already held key is marked as a
 * repeat. A release takes the virtual key and quarantine flag of its press and removes the entry.
 * Quarantine marks every held key, and that mark spreads to later new presses on the same device.
 */
using System;
using System.Collections.Generic;

namespace KeyPress {
internal sealed class InputHeldKeys {
    public const int MaxHeldKeys = 512;
    private readonly int _capacity;
    private readonly List<RawEvent> _held = new List<RawEvent>();

    public InputHeldKeys(int capacity = MaxHeldKeys) {
        if (capacity < 1 || capacity > MaxHeldKeys)
            throw new ArgumentOutOfRangeException("capacity");
        _capacity = capacity;
    }

    /// <summary>Apply raw identity semantics without hiding or canonicalising hardware.</summary>
    public bool TryObserve(ref RawEvent value, out string issue) {
        issue = "input-key-invalid";
        if (value.Device == IntPtr.Zero || value.Device == new IntPtr(-1)
            || !KeyMetadata.IsValid(value.Scan, value.Ext, value.Vk))
            return false;
        int match = -1;
        bool quarantined = value.IsQuarantined;
        // Every held entry of the event's device is visited: any quarantined one marks the whole
        // device, and the one with the same scan and extended flag becomes the match.
        for (int index = 0; index < _held.Count; index++) {
            RawEvent held = _held[index];
            if (held.Device != value.Device) continue;
            quarantined |= held.IsQuarantined;
            if (held.Scan == value.Scan && held.Ext == value.Ext) match = index;
        }
        value.IsRepeat = value.Down && match >= 0;
        if (match >= 0) {
            value.Vk = _held[match].Vk;
            value.IsQuarantined |= _held[match].IsQuarantined;
            if (!value.Down) _held.RemoveAt(match);
        } else if (value.Down) {
            issue = "input-held-overflow";
            // At capacity a new press is refused and not recorded. Releases and repeats of keys
            // already held still pass.
            if (_held.Count == _capacity) return false;
            value.IsQuarantined = quarantined;
            _held.Add(value);
        }
        issue = "";
        return true;
    }

    public void Quarantine(long generation) {
        for (int index = 0; index < _held.Count; index++) {
            RawEvent value = _held[index];
            value.Generation = generation;
            value.IsQuarantined = true;
            _held[index] = value;
        }
    }

    public IList<RawEvent> GetHeldKeys(IntPtr device) {
        List<RawEvent> keys = new List<RawEvent>();
        foreach (RawEvent value in _held)
            if (device == IntPtr.Zero || value.Device == device) keys.Add(value);
        return keys;
    }
}
}
