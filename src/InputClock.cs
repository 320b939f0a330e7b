/*
 * Turns 32-bit wrapping message times into monotonic 64-bit millisecond timestamps by pairing each
 * message with a 64-bit tick sample taken when it is observed. Samples may not move backwards or
 * jump ahead by 2^31 ms or more, so the wrapped difference always folds back to one answer. A
 * generation, begun by BeginGeneration or Revoke, sets a floor below which events are stale.
 * TryWatermark publishes a clock value that later timestamps may not fall behind. Each method sets
 * its issue label before each check, so a false return names the check that failed.
 */
using System;

namespace KeyPress {
/// <summary>GetMessageTime and GetTickCount match modulo 2^32 for generated key messages.</summary>
internal sealed class InputClock {
    public const long EpochMs = 1L << 32;
    public const int DefaultTrustedLagMs = 250;
    public const int MaximumTrustedLagMs = 2000;

    private readonly int _trustedLagMs;
    private bool _hasSample;
    private bool _hasEvent;
    private long _lastSampleMs;
    private long _generationStartMs;
    private long _lastEventMs;
    private long _watermarkMs;

    public InputClock(int trustedLagMs = KeyPress.InputClock.DefaultTrustedLagMs) {
        if (trustedLagMs < 1 || trustedLagMs > KeyPress.InputClock.MaximumTrustedLagMs)
            throw new ArgumentOutOfRangeException("trustedLagMs");
        _trustedLagMs = trustedLagMs;
    }

    public long ClockMs { get { return _watermarkMs; } }

    /// <summary>Timestamp of the newest accepted timestamped event.</summary>
    public long LastEventMs { get { return _lastEventMs; } }

    public bool TrySample(ulong tickMs, out long sampledMs, out string issue) {
        sampledMs = 0L;
        issue = "input-time-range";
        if (tickMs > long.MaxValue) return false;
        long sample = (long)tickMs;
        issue = "input-time-sample-backward";
        if (_hasSample && sample < _lastSampleMs) return false;
        issue = "input-time-epoch-gap";
        // A jump of 2^31 ms or more would make the folded delta in TryTimestamp ambiguous, so it
        // is refused and the sample is not stored.
        if (_hasSample && sample - _lastSampleMs >= 1L << 31) return false;
        _hasSample = true;
        _lastSampleMs = sample;
        sampledMs = sample;
        issue = "";
        return true;
    }

    public bool BeginGeneration(ulong tickMs, out string issue) {
        long sample;
        if (!TrySample(tickMs, out sample, out issue)) return false;
        Revoke();
        return true;
    }

    public void Revoke() {
        _generationStartMs = _lastSampleMs;
        _hasEvent = false;
        _lastEventMs = 0L;
    }

    public bool TryTimestamp(uint messageTime, ulong observedTickMs, out long timestampMs, out string issue) {
        timestampMs = 0L;
        long observed;
        // The sample is stored before any timestamp check, so even a message that is then rejected
        // still advances the sample floor.
        if (!TrySample(observedTickMs, out observed, out issue)) return false;
        // Example: observed 4294967396 has a low part of 100; a message time of 4294967290 gives
        // 4294967190, which exceeds 2^31 and folds to -106, so the candidate is 4294967290, that
        // is 106 ms before the observation.
        long signedDelta = unchecked((long)messageTime - observed % KeyPress.InputClock.EpochMs);
        issue = "input-time-ambiguous";
        if (signedDelta == (1L << 31) || signedDelta == -(1L << 31)) return false;
        if (signedDelta > (1L << 31)) signedDelta -= KeyPress.InputClock.EpochMs;
        else if (signedDelta < -(1L << 31)) signedDelta += KeyPress.InputClock.EpochMs;
        issue = "input-time-future";
        if (signedDelta > 0) return false;
        issue = "input-time-overdue";
        if (-signedDelta > _trustedLagMs) return false;
        issue = "input-time-stale";
        // This keeps the candidate non-negative: an observation at 50 ms cannot carry a message
        // 100 ms older. Events before the generation start below are reported under this same
        // stale label.
        if (observed < -signedDelta) return false;
        long candidate = observed + signedDelta;
        if (candidate < _generationStartMs) return false;
        issue = "input-time-backward";
        if (candidate < _watermarkMs || (_hasEvent && candidate < _lastEventMs)) return false;
        _hasEvent = true;
        _lastEventMs = candidate;
        timestampMs = candidate;
        issue = "";
        return true;
    }

    /// <summary>Publish a generation watermark sampled before the caller released its ingress lock.</summary>
    public bool TryWatermark(long sampledIngressMs, out string issue) {
        issue = "input-watermark-invalid";
        // The watermark must come from a sample already taken and be non-negative. A value equal
        // to the current watermark is accepted, but a lower one returns false with an empty issue
        // instead of an error label.
        if (!_hasSample || sampledIngressMs < 0 || sampledIngressMs > _lastSampleMs) return false;
        issue = "";
        if (sampledIngressMs < _generationStartMs || sampledIngressMs < _watermarkMs
            || (_hasEvent && sampledIngressMs < _lastEventMs))
            return false;
        _watermarkMs = sampledIngressMs;
        return true;
    }
}
}
