using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace KeyPress
{
    internal struct ActionTarget : IEquatable<ActionTarget>
    {
        public readonly IntPtr ForegroundWindow;
        public readonly IntPtr FocusWindow;
        public readonly uint ProcessId;
        public readonly uint FocusProcessId;
        /// <summary>
        /// Uses the same process id for the focus window.
        /// </summary>
        public ActionTarget(IntPtr foregroundWindow, IntPtr focusWindow, uint processId) : this(foregroundWindow, focusWindow, processId, processId) { }
        public ActionTarget(IntPtr foregroundWindow, IntPtr focusWindow, uint processId, uint focusProcessId)
        {
            ForegroundWindow = foregroundWindow; FocusWindow = focusWindow;
            ProcessId = processId; FocusProcessId = focusProcessId;
        }
        public bool IsValid { get {
            // Handles must be neither zero nor -1 and process ids nonzero. When one window is both
            // foreground and focus, both ids must match.
            return ForegroundWindow != IntPtr.Zero && ForegroundWindow != new IntPtr(-1) &&
                FocusWindow != IntPtr.Zero && FocusWindow != new IntPtr(-1) &&
                ProcessId != 0 && FocusProcessId != 0 &&
                (ForegroundWindow != FocusWindow || ProcessId == FocusProcessId);
        } }
        public bool Equals(ActionTarget other) { return ForegroundWindow == other.ForegroundWindow && FocusWindow == other.FocusWindow && ProcessId == other.ProcessId && FocusProcessId == other.FocusProcessId; }
        public override bool Equals(object value) { return value is ActionTarget && Equals((ActionTarget)value); }
        public override int GetHashCode() { return (((ForegroundWindow.GetHashCode() * 31 + FocusWindow.GetHashCode()) * 31 + ProcessId.GetHashCode()) * 31) + FocusProcessId.GetHashCode(); }
    }

    internal struct ActionRequestResult
    {
        public readonly bool Accepted;
        public ActionRequestResult(bool accepted) { Accepted = accepted; }
    }

    internal sealed class ActionSubmissionCancelledException : Exception
    {
        public readonly string Reason;
        public ActionSubmissionCancelledException(string reason) : base("submission-cancelled") { Reason = reason; }
    }

    internal sealed class ActionResult
    {
        public readonly ActionOutcome Outcome;
        public readonly string Reason;
        public readonly int PlannedUnits;
        public readonly int CompletedUnits;
        public readonly int RequestedInputs;
        public readonly int AcceptedInputs;
        public readonly int CleanupRequestedInputs;
        public readonly int CleanupAcceptedInputs;
        public readonly bool RequestAccepted;
        public readonly bool EffectsUnknown;
        public ActionResult(ActionOutcome outcome, string reason, int plannedUnits = 0, int completedUnits = 0,
            int requestedInputs = 0, int acceptedInputs = 0, int cleanupRequestedInputs = 0,
            int cleanupAcceptedInputs = 0, bool requestAccepted = false, bool effectsUnknown = false)
        {
            Outcome = outcome; Reason = reason; PlannedUnits = plannedUnits; CompletedUnits = completedUnits;
            RequestedInputs = requestedInputs; AcceptedInputs = acceptedInputs;
            CleanupRequestedInputs = cleanupRequestedInputs; CleanupAcceptedInputs = cleanupAcceptedInputs;
            RequestAccepted = requestAccepted; EffectsUnknown = effectsUnknown;
        }
        public override string ToString()
        {
            // For example "Cancelled:cancelled; units=0/0; inputs=0/0; release=0/0; request=False;
            // unknown=False".
            return string.Format(CultureInfo.InvariantCulture,
                "{0}:{1}; units={2}/{3}; inputs={4}/{5}; release={6}/{7}; request={8}; unknown={9}",
                Outcome, Reason, CompletedUnits, PlannedUnits, AcceptedInputs, RequestedInputs,
                CleanupAcceptedInputs, CleanupRequestedInputs, RequestAccepted, EffectsUnknown);
        }
    }

    internal sealed class ActionDispatchResult
    {
        public readonly long TicketId;
        public readonly ActionResult Result;
        public ActionDispatchResult(long ticketId, ActionResult result) { TicketId = ticketId; Result = result; }
    }

    internal sealed class ActionDispatcher : IDisposable
    {
        public const int MaxCapacity = 64;
        public const int MaxResultSubscribers = 64;
        public const int DisposeWaitMs = 250;
        private sealed class Ticket
        {
            public readonly long Id;
            public readonly ActionDef Action;
            public readonly ActionTarget Target;
            public readonly Func<bool> CanContinue;
            public readonly long EnqueuedAt;
            public readonly object Epoch;
            public long LastAt;
            public Ticket(long id, ActionDef action, ActionTarget target, Func<bool> canContinue, long at, object epoch)
            {
                Id = id; Action = action; Target = target; CanContinue = canContinue;
                EnqueuedAt = at; LastAt = at; Epoch = epoch;
            }
        }
        private sealed class TicketPlatform : IActionPlatform
        {
            private readonly ActionDispatcher _owner;
            private readonly Ticket _ticket;
            private Native.INPUT _release;
            private bool _releasePending;
            private bool _releaseUnknown;
            private uint _releaseCount;
            public TicketPlatform(ActionDispatcher owner, Ticket ticket) { _owner = owner; _ticket = ticket; }
            /// <summary>
            /// Clock and target queries pass straight through. Only input and launch calls are
            /// gated per ticket.
            /// </summary>
            public long ClockMs { get { return _owner._platform.ClockMs; } }
            public ActionTarget CaptureTarget()
            {
                return _owner._platform.CaptureTarget();
            }
            public bool IsCurrentTarget(ActionTarget target)
            {
                return _owner._platform.IsCurrentTarget(target);
            }
            public uint SendInputs(Native.INPUT[] inputs)
            {
                lock (_owner._commitGate)
                {
                    // A later call carrying exactly the stored release is answered from the
                    // recorded count rather than sent twice. If the release send threw, that call
                    // throws instead.
                    if (_releasePending && inputs.Length == 1 && inputs[0].Equals(_release))
                    {
                        _releasePending = false;
                        if (_releaseUnknown) throw new InvalidOperationException("release-count-unknown");
                        return _releaseCount;
                    }
                }
                return _owner.Submit(_ticket, delegate
                {
                    uint count = _owner._platform.SendInputs(inputs);
                    // An odd count short of the full batch is treated as leaving the last accepted
                    // input's key held, so its key-up copy is sent at once inside the same commit.
                    // Zero is even, so count - 1 is never negative. With 5 inputs and 3 accepted,
                    // inputs[2] is re-sent with KEYEVENTF_KEYUP.
                    if (count < inputs.Length && (count & 1) != 0)
                    {
                        _release = inputs[(int)count - 1];
                        _release.data.ki.dwFlags |= Native.KEYEVENTF_KEYUP;
                        _releasePending = true; _releaseUnknown = false; _releaseCount = 0;
                        try { _releaseCount = _owner._platform.SendInputs(new Native.INPUT[] { _release }); }
                        catch (Exception) { _releaseUnknown = true; }
                    }
                    return count;
                });
            }
            public ActionRequestResult OpenApplication(string path)
            {
                return _owner.Submit(_ticket, delegate { return _owner._platform.OpenApplication(path); });
            }
            public ActionRequestResult OpenWebsite(string url)
            {
                return _owner.Submit(_ticket, delegate { return _owner._platform.OpenWebsite(url); });
            }
        }

        private readonly IActionPlatform _platform;
        private readonly int _capacity;
        private readonly Thread _worker;
        private readonly object _gate = new object();
        private readonly object _commitGate = new object();
        private readonly object _resultGate = new object();
        private readonly Queue<Ticket> _pending = new Queue<Ticket>();
        private readonly Queue<ActionDispatchResult> _notifications = new Queue<ActionDispatchResult>();
        private object _epoch = new object();
        private volatile bool _disposed;
        private bool _inPlatformCall;
        private int _stopsInProgress;
        private int _outstanding;
        private long _lastId;
        private Action<ActionDispatchResult> _resultHandlers;

        public event Action<ActionDispatchResult> ResultEvent
        {
            add
            {
                lock (_resultGate)
                {
                    // Subscribing after dispose or with null is ignored without error.
                    if (_disposed || value == null) return;
                    int count = _resultHandlers == null ? 0 : _resultHandlers.GetInvocationList().Length;
                    // Counts invocation-list entries, so a multicast value uses one slot per
                    // target.
                    if (value.GetInvocationList().Length > MaxResultSubscribers - count)
                        throw new InvalidOperationException("result-subscriber-limit");
                    _resultHandlers += value;
                }
            }
            remove
            {
                lock (_resultGate) { _resultHandlers -= value; }
            }
        }

        public ActionDispatcher(IActionPlatform platform, int capacity = 16)
        {
            if (platform == null) throw new ArgumentNullException("platform");
            if (capacity < 1 || capacity > MaxCapacity) throw new ArgumentOutOfRangeException("capacity");
            _platform = platform; _capacity = capacity;
            _worker = new Thread(Work) { IsBackground = true, Name = "KeyPress.ActionDispatcher" };
            _worker.Start();
        }

        public long Enqueue(ActionDef action, ActionTarget target, Func<bool> canContinue)
        {
            if (action == null || !target.IsValid || canContinue == null) return 0;
            ActionDef copy;
            long now;
            try
            {
                copy = action.Clone();
                // Limits are checked on the clone the ticket keeps. Type is capped at 16
                // characters, and Value at 2048 for openapp and openurl or 16384 otherwise. Any
                // exception rejects with 0.
                int limit = copy.Type == "openapp" || copy.Type == "openurl" ? ActionRunner.MaxLaunchLength : ActionRunner.MaxTextLength;
                if (copy.Type != null && copy.Type.Length > 16 ||
                    copy.Value != null && copy.Value.Length > limit) return 0;
                now = _platform.ClockMs;
            }
            catch (Exception) { return 0; }
            if (now < 0) return 0;
            lock (_gate)
            {
                if (_disposed || Thread.VolatileRead(ref _stopsInProgress) != 0 ||
                    _pending.Count >= _capacity || _outstanding >= _capacity + 1 || _lastId == long.MaxValue)
                    return 0;
                long id = ++_lastId;
                _pending.Enqueue(new Ticket(id, copy, target, canContinue, now, _epoch));
                _outstanding++;
                Monitor.Pulse(_gate);
                return id;
            }
        }

        public void CancelPending() { Stop(false); }

        private void Stop(bool disposing)
        {
            // Stopping from inside a platform effect on the worker thread is refused.
            if (ReferenceEquals(Thread.CurrentThread, _worker) && _inPlatformCall)
                throw new InvalidOperationException("reentrant-submission-stop");
            // Raised before waiting for _commitGate, so Enqueue rejects and IsLive fails while an
            // effect in flight finishes. Locks are always taken _commitGate then _gate.
            Interlocked.Increment(ref _stopsInProgress);
            try
            {
                lock (_commitGate)
                {
                    lock (_gate)
                    {
                        if (disposing) _disposed = true;
                        CancelLocked();
                    }
                }
            }
            finally { Interlocked.Decrement(ref _stopsInProgress); }
        }

        private void CancelLocked()
        {
            // A fresh epoch invalidates every ticket queued before it, including the one running.
            _epoch = new object();
            while (_pending.Count != 0)
            {
                Ticket ticket = _pending.Dequeue();
                if (_disposed)
                {
                    _outstanding--;
                }
                else
                {
                    // Each cancelled ticket stays counted in _outstanding until the worker
                    // dequeues its notification. On dispose the count is dropped here and queued
                    // notifications are discarded.
                    _notifications.Enqueue(new ActionDispatchResult(ticket.Id,
                        new ActionResult(ActionOutcome.Cancelled, "cancelled")));
                }
            }
            if (_disposed) { _outstanding -= _notifications.Count; _notifications.Clear(); }
            Monitor.PulseAll(_gate);
        }

        private bool IsLive(Ticket ticket)
        {
            if (Thread.VolatileRead(ref _stopsInProgress) != 0) return false;
            lock (_gate)
            {
                if (_disposed || !ReferenceEquals(ticket.Epoch, _epoch)) return false;
            }
            long now = _platform.ClockMs;
            // A clock that moves backwards counts as expired, as does an age at or past the
            // action's limit.
            if (now < ticket.LastAt || now - ticket.EnqueuedAt >= ActionRunner.EffectiveMaxAgeMs(ticket.Action))
                return false;
            ticket.LastAt = now;
            // The clock is read outside the lock, so the epoch and stop state are checked again
            // after it.
            lock (_gate) return !_disposed && Thread.VolatileRead(ref _stopsInProgress) == 0 && ReferenceEquals(ticket.Epoch, _epoch);
        }

        private bool CanContinue(Ticket ticket)
        {
            if (!IsLive(ticket) || !ticket.CanContinue()) return false;
            // IsLive runs between each outside call, so a stop or expiry during the caller's
            // predicate or the target check still fails the guard.
            return IsLive(ticket) && _platform.IsCurrentTarget(ticket.Target) && IsLive(ticket) && ticket.CanContinue() && IsLive(ticket);
        }

        private void RequireCurrent(Ticket ticket)
        {
            // A throwing guard becomes a cancellation with reason "guard-failed".
            try { if (CanContinue(ticket)) return; } catch (Exception) { throw new ActionSubmissionCancelledException("guard-failed"); }
            throw new ActionSubmissionCancelledException("cancelled");
        }

        private T Submit<T>(Ticket ticket, Func<T> effect)
        {
            // The first check rejects early without waiting on the commit gate. The second runs
            // inside it because a Stop may have completed while waiting.
            RequireCurrent(ticket);
            lock (_commitGate)
            {
                RequireCurrent(ticket);
                // Lets Stop detect a call made from inside a platform effect on the worker.
                _inPlatformCall = true;
                try { return effect(); }
                finally { _inPlatformCall = false; }
            }
        }

        private void Work()
        {
            while (true)
            {
                Func<bool> canContinue = null;
                Ticket ticket = null;
                ActionDispatchResult notification = null;
                lock (_gate)
                {
                    while (!_disposed && _pending.Count == 0 && _notifications.Count == 0) Monitor.Wait(_gate);
                    // Notifications are served before pending tickets, so cancellations are
                    // published before the next ticket runs. The loop ends only once disposed with
                    // both queues empty.
                    if (_notifications.Count != 0) { notification = _notifications.Dequeue(); _outstanding--; }
                    else if (_pending.Count != 0) ticket = _pending.Dequeue();
                    else break;
                }
                if (ticket != null)
                {
                    ActionResult result;
                    try
                    {
                        canContinue = delegate { return CanContinue(ticket); };
                        result = ActionRunner.Execute(ticket.Action, new TicketPlatform(this, ticket), ticket.Target, canContinue);
                    }
                    catch (Exception)
                    {
                        // Any escape from the runner is reported as failed, with effects unknown.
                        result = new ActionResult(ActionOutcome.Failed, "dispatcher-failed", effectsUnknown: true);
                    }
                    notification = new ActionDispatchResult(ticket.Id, result);
                    lock (_gate) _outstanding--;
                }
                // Handlers run under _resultGate, so subscribing or unsubscribing waits for
                // delivery. Callback exceptions are swallowed, and a result with no subscriber is
                // dropped.
                lock (_resultGate)
                {
                    Action<ActionDispatchResult> handler = _resultHandlers;
                    if (_disposed || handler == null) continue;
                    foreach (Delegate item in handler.GetInvocationList())
                    {
                        Action<ActionDispatchResult> callback = (Action<ActionDispatchResult>)item;
                        if (_disposed) break;
                        try { callback(notification); }
                        catch (Exception) { }
                    }
                }
            }
        }

        public void Dispose()
        {
            Stop(true);
            lock (_resultGate) _resultHandlers = null;
            // The wait is bounded, and skipped on the worker itself, which cannot join its own
            // thread.
            if (!ReferenceEquals(Thread.CurrentThread, _worker)) _worker.Join(DisposeWaitMs);
        }
    }
}
