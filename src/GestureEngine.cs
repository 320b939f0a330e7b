/*
 * Turns raw key events from one selected keyboard into tap, hold and double-tap gestures and hands
 * each mapped gesture's action to the dispatcher. Start checks the config, the device binding and
 * the keys already held, then installs a RunLease that every later handler checks before touching
 * state. Source events feed the GestureCore under _gate, while platform calls, dispatch and
 * callbacks run outside it. ClearState bumps the epoch on stop, fault or dispose, so stale leases,
 * pending start attempts and dispatcher guards all turn false. Status codes, action outcomes and
 * gestures reach listeners through StateChanged, Faulted and GestureFired.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace KeyPress {
 internal sealed class GestureEngine : IDisposable {
  /// <summary>
  /// State only ever holds the four engine-* states; per-gesture and per-action codes also go out
  /// through StateChanged but are never stored in State.
  /// </summary>
  public const string StoppedState="engine-stopped",RunningState="engine-running",FaultedState="engine-faulted",DisposedState="engine-disposed",CallbackFaultCode="engine-callback-failed";
  /// <summary>
  /// Caps the results buffered before their ticket is registered; once full, further unclaimed
  /// results are dropped.
  /// </summary>
  private const int MaxEarlyResults=65;
  private readonly IKeyboardInputSource _source; private readonly ActionDispatcher _dispatcher; private readonly IActionPlatform _platform; private readonly IKeyboardInventory _inventory; private readonly Action<int,Gesture,string> _onGesture;
  private readonly object _gate=new object(),_transitionGate=new object();
  /// <summary>
  /// The _history* fields survive ClearState, so a restart on the same source generation keeps its
  /// sequence and time floors; _lastEngineTicket is the highest ticket ever registered.
  /// </summary>
  private GestureCore _core; private long _epoch,_lastSequence,_lastLogicalTime,_historyGeneration,_historySequence,_historyLogicalTime,_lastEngineTicket;
  /// <summary>
  /// _targets holds the press state of each fed key, _quarantine keys that were down at start or
  /// flagged by the source until they are released, _tickets dispatcher tickets awaiting a result,
  /// and _earlyResults results that arrived before their ticket was registered.
  /// </summary>
  private readonly Dictionary<int,PressTarget> _targets=new Dictionary<int,PressTarget>(); private readonly HashSet<int> _quarantine=new HashSet<int>(); private readonly HashSet<long> _tickets=new HashSet<long>(); private readonly Dictionary<long,ActionDispatchResult> _earlyResults=new Dictionary<long,ActionDispatchResult>();
  /// <summary>
  /// _ownerThreadId is the constructing thread; Start and every source handler are rejected on any
  /// other thread.
  /// </summary>
  private string _state=StoppedState; private int _running,_ownerThreadId; private bool _disposed,_hasLogicalTime,_historyHasTime;
  /// <summary>
  /// _ownerLease is compared under _gate, _activeLease is read lock-free; _sourceHandlerLease is
  /// set while a source handler runs so a nested one can be detected.
  /// </summary>
  private RunLease _ownerLease,_activeLease,_sourceHandlerLease;
  public event Action<GestureEvent,string> GestureFired; public event Action<string> Faulted,StateChanged;
  public GestureEngine(IKeyboardInputSource source,ActionDispatcher dispatcher,IActionPlatform platform,IKeyboardInventory inventory,Action<int,Gesture,string> onGesture=null){ if(source==null)throw new ArgumentNullException("source"); if(dispatcher==null)throw new ArgumentNullException("dispatcher"); if(platform==null)throw new ArgumentNullException("platform"); if(inventory==null)throw new ArgumentNullException("inventory"); _source=source;_dispatcher=dispatcher;_platform=platform;_inventory=inventory;_onGesture=onGesture;_ownerThreadId=Thread.CurrentThread.ManagedThreadId; bool rawAdded=false,watermarkAdded=false,devicesAdded=false,sourceFaultAdded=false;
   // If any subscription throws, the source handlers already attached are removed in reverse order
   // before rethrowing.
   try{_source.OnRawKey+=OnRawKey;rawAdded=true;_source.OnWatermark+=OnWatermark;watermarkAdded=true;_source.OnDevicesChanged+=OnDevicesChanged;devicesAdded=true;_source.OnFault+=OnSourceFault;sourceFaultAdded=true;_dispatcher.ResultEvent+=OnDispatcherResult;}catch{if(sourceFaultAdded){try{_source.OnFault-=OnSourceFault;}catch{}}if(devicesAdded){try{_source.OnDevicesChanged-=OnDevicesChanged;}catch{}}if(watermarkAdded){try{_source.OnWatermark-=OnWatermark;}catch{}}if(rawAdded){try{_source.OnRawKey-=OnRawKey;}catch{}}throw;} }
  /// <summary>
  /// RunGeneration changes on every Start attempt, stop, fault and dispose.
  /// </summary>
  public bool IsRunning {get{return Volatile.Read(ref _running)!=0;}} public string State {get{return Interlocked.CompareExchange(ref _state,null,null);}} public long RunGeneration {get{return Interlocked.Read(ref _epoch);}}
  /// <summary>
  /// ClearState ends any previous run and returns the new epoch as this attempt's id; any later
  /// transition changes the epoch, and the install below then gives up without notifying.
  /// </summary>
  public bool Start(Config config,KeyboardDevice selected){ lock(_gate){if(_disposed)return false;} long attempt=ClearState(StoppedState,null); if(Thread.CurrentThread.ManagedThreadId!=_ownerThreadId)return RejectStart(attempt,"engine-owner-thread");
   BindingSnapshot selectedBinding=SnapshotBinding(selected); Config clone; ConfigSnapshot configs;
   // The config is cloned and validated so later caller edits cannot reach the run; a duplicate
   // KeyId makes the ConfigSnapshot dictionary throw, which also lands here as config-invalid.
   try{if(config==null)throw new ConfigException("config-invalid");clone=config.Clone();clone.Validate();configs=new ConfigSnapshot(clone);}catch{return RejectStart(attempt,"engine-config-invalid");}
   if(!SelectedRowIsValid(clone,selectedBinding))return RejectStart(attempt,"engine-binding-invalid");
   IList<KeyboardDevice> inventory; try{inventory=_inventory.List();}catch{return RejectStart(attempt,"engine-inventory-unavailable");}
   // Exactly one inventory row may carry the path and exactly one the handle, and they must be the
   // same selectable, non-internal row.
   if(!HasUniqueCurrentBinding(inventory,selectedBinding))return RejectStart(attempt,"engine-binding-unavailable");
   long sourceGeneration; IList<RawEvent> held;
   // A non-positive generation means the source has no usable stream.
   try{sourceGeneration=_source.Generation;if(sourceGeneration<=0)return RejectStart(attempt,"engine-source-unavailable");held=_source.GetHeldKeys(selectedBinding.Handle);}catch{return RejectStart(attempt,"engine-source-unavailable");}
   HashSet<int> quarantine; long seq,time; bool hasTime;
   // Every key already down on the device is quarantined, so its eventual release is not read as a
   // gesture.
   if(!ValidateHeld(held,selectedBinding.Handle,sourceGeneration,out quarantine,out seq,out time,out hasTime))return RejectStart(attempt,"engine-held-invalid");
   GestureCore core; try{core=new GestureCore(delegate{return 0L;},configs.HasDouble,configs.HasAny,configs.HoldMs,configs.DoubleTapMs,configs.HasHold);}catch{return RejectStart(attempt,"engine-core-fault");}
   RunLease lease=new RunLease(attempt,sourceGeneration,selectedBinding,configs);
   // Recheck under the lock: a Stop, Dispose or fault during the checks above has moved the epoch,
   // and this attempt quits silently.
   lock(_gate){ if(_disposed||Interlocked.Read(ref _epoch)!=attempt)return false;
    _core=core;_ownerLease=lease;_targets.Clear();_quarantine.Clear();foreach(int id in quarantine)_quarantine.Add(id);
    // Sequence and time history carry over only within one source generation.
    if(_historyGeneration!=sourceGeneration){_historyGeneration=sourceGeneration;_historySequence=0;_historyLogicalTime=0;_historyHasTime=false;}
    // Floors take the later of history and held keys, e.g. history time 500 with held time 300
    // gives 500; history 200 with held 300 gives 300; with neither, time stays unset.
    _lastSequence=Math.Max(_historySequence,seq);_lastLogicalTime=_historyHasTime&&(!hasTime||_historyLogicalTime>=time)?_historyLogicalTime:time;_hasLogicalTime=_historyHasTime||hasTime;
    _historySequence=_lastSequence;_historyLogicalTime=_lastLogicalTime;_historyHasTime=_hasLogicalTime;
    // The lease is published before _running is set, and CurrentLease reads _running first, so a
    // reader that sees running also finds a lease.
    Interlocked.Exchange(ref _activeLease,lease);Interlocked.Exchange(ref _state,RunningState);Volatile.Write(ref _running,1);
   }
   // A throwing state handler faults the run; a handler that stopped or restarted the engine makes
   // this return false.
   if(!NotifyState(RunningState)){FaultActive(CallbackFaultCode,lease);return false;}return IsLeaseCurrent(lease); }
  /// <summary>
  /// ExitSourceHandler clears the re-entry marker even if processing throws.
  /// </summary>
  private void OnRawKey(RawEvent value){ RunLease lease=EnterSourceHandler();if(lease==null)return;try{ProcessRawKey(value,lease);}finally{ExitSourceHandler(lease);} }
  private void ProcessRawKey(RawEvent value,RunLease lease){ string fault=null;int id=0;bool feed=false,needsCapture=false;bool captureFailed=false;
   // Validation runs for events from every device and advances the sequence and time floors even
   // when the event is then ignored.
   lock(_gate){ if(!OwnsLeaseLocked(lease))return; fault=ValidateRawLocked(value,lease);
    if(fault==null&&value.Device==lease.Binding.Handle){id=KeyUtil.MakeId(value.Scan,value.Ext);
     // Quarantined keys are tracked only to learn when they are released; neither edge reaches the
     // core.
     if(value.IsQuarantined||_quarantine.Contains(id)){if(value.Down)_quarantine.Add(id);else _quarantine.Remove(id);}
     else{PressTarget existing;bool hasTarget=_targets.TryGetValue(id,out existing);
      // A fresh, non-repeat press of a mapped key is fed when no press is tracked or a double-tap
      // is pending; a new target is captured unless the second press lands inside the window
      // (timestamp below PendingUntilMs).
      if(value.Down){if(!value.IsRepeat&&(!hasTarget||existing.Phase==PressPhase.PendingTap)&&lease.Config.Find(id)!=null){feed=true;needsCapture=!hasTarget||value.TimestampMs>=existing.PendingUntilMs;}}
      else if(hasTarget&&existing.Phase!=PressPhase.PendingTap)feed=true; }}}
   if(fault!=null){FaultActive(fault,lease);return;}if(!feed)return;
   // The platform call runs outside _gate; a throw is recorded so the gesture later reports
   // action-target-failed instead of faulting.
   ActionTarget captured=default(ActionTarget);if(needsCapture){try{captured=_platform.CaptureTarget();}catch{captureFailed=true;}}
   List<PendingGesture> pending=null;
   // If another event was validated while the lock was released, _lastSequence no longer matches
   // and the run faults as re-entrant.
   lock(_gate){ if(!OwnsLeaseLocked(lease))return; if(_lastSequence!=value.Sequence)fault="engine-input-reentrant";
    else try{ var fired=_core.FeedKey(id,value.Down,value.TimestampMs);pending=ProcessFiredLocked(fired,lease,out fault);if(fault==null)fault=UpdatePressLocked(value,id,lease,needsCapture,captured,captureFailed);}catch{fault="engine-core-fault";}}
   // Actions are dispatched only after the lock is released.
   if(fault!=null){FaultActive(fault,lease);return;} Dispatch(pending,lease); }
  private void OnWatermark(long watermarkMs){ RunLease lease=EnterSourceHandler();if(lease==null)return;try{ProcessWatermark(watermarkMs,lease);}finally{ExitSourceHandler(lease);} }
  /// <summary>
  /// The generation is read outside _gate because it is a source call that may throw.
  /// </summary>
  private void ProcessWatermark(long watermarkMs,RunLease lease){ long generation;try{generation=_source.Generation;}catch{FaultActive("engine-source-unavailable",lease);return;} if(!IsLeaseCurrent(lease))return;
   if(generation!=lease.SourceGeneration){FaultActive("engine-source-generation",lease);return;}
   string fault=null;List<PendingGesture> pending=null;
   // A watermark equal to the last logical time is allowed; an earlier one faults. Tick may fire
   // holds or taps whose window has closed.
   lock(_gate){ if(!OwnsLeaseLocked(lease))return; if(watermarkMs<0||(_hasLogicalTime&&watermarkMs<_lastLogicalTime))fault="engine-input-time";else{_lastLogicalTime=watermarkMs;_hasLogicalTime=true;_historyLogicalTime=watermarkMs;_historyHasTime=true;try{pending=ProcessFiredLocked(_core.Tick(watermarkMs),lease,out fault);}catch{fault="engine-core-fault";}}}
   if(fault!=null){FaultActive(fault,lease);return;}Dispatch(pending,lease); }
  /// <summary>
  /// Sequences must rise strictly across all devices; a repeated or lower number faults.
  /// </summary>
  private string ValidateRawLocked(RawEvent value,RunLease lease){ if(value.Generation!=lease.SourceGeneration)return "engine-source-generation";if(value.Sequence<=0||value.Sequence<=_lastSequence)return "engine-input-sequence";
   // Zero and -1 handles are rejected; timestamps may equal but not precede the last logical time.
   if(value.Device==IntPtr.Zero||value.Device==new IntPtr(-1)||!KeyMetadata.IsValid(value.Scan,value.Ext,value.Vk))return "engine-input-metadata";if(value.TimestampMs<0||(_hasLogicalTime&&value.TimestampMs<_lastLogicalTime))return "engine-input-time";
   _lastSequence=value.Sequence;_lastLogicalTime=value.TimestampMs;_hasLogicalTime=true;_historySequence=value.Sequence;_historyLogicalTime=value.TimestampMs;_historyHasTime=true;return null; }
  /// <summary>
  /// A returned null together with a fault means nothing from this batch is dispatched.
  /// </summary>
  private List<PendingGesture> ProcessFiredLocked(List<GestureEvent> fired,RunLease lease,out string fault){ fault=null;List<PendingGesture> pending=new List<PendingGesture>();if(fired==null)return pending;
   // Every fired gesture must belong to a tracked press; otherwise the engine and core disagree
   // and the run faults.
   for(int i=0;i<fired.Count;i++){GestureEvent value=fired[i];PressTarget press;if(!_targets.TryGetValue(value.KeyId,out press)){fault="engine-state-invalid";return null;}
    // Unmapped gestures still update press state but produce no PendingGesture.
    MappingSnapshot mapping=lease.Config.Find(value.KeyId);ActionDef action=mapping==null?null:mapping.CopyAction(value.Gesture);if(action!=null)pending.Add(new PendingGesture(value,action,press));
    // Tap ends the press; Hold or DoubleTap leaves it ConsumedDown so its later release only
    // clears it.
    if(value.Gesture==Gesture.Tap)_targets.Remove(value.KeyId);else if(value.Gesture==Gesture.Hold||value.Gesture==Gesture.DoubleTap)press.Phase=PressPhase.ConsumedDown;else{fault="engine-state-invalid";return null;}}
   return pending; }
  /// <summary>
  /// Runs after the core has consumed the event, so it checks the press state the core's fired
  /// gestures left behind.
  /// </summary>
  private string UpdatePressLocked(RawEvent value,int keyId,RunLease lease,bool needsCapture,ActionTarget captured,bool captureFailed){ PressTarget press;bool has=_targets.TryGetValue(keyId,out press);
   // A press must leave PendingTap through the core firing DoubleTap; a Tap inside the window
   // removes the target with no new capture, which faults here.
   if(value.Down){if(!has){if(!needsCapture)return "engine-state-invalid";_targets.Add(keyId,new PressTarget(captured,captureFailed));}else if(press.Phase==PressPhase.PendingTap)return "engine-state-invalid";}
   else if(has){if(press.Phase==PressPhase.ConsumedDown)_targets.Remove(keyId);else if(press.Phase==PressPhase.Down){MappingSnapshot mapping=lease.Config.Find(keyId);if(mapping!=null&&mapping.Maps(Gesture.DoubleTap)){press.Phase=PressPhase.PendingTap;try{press.PendingUntilMs=checked(value.TimestampMs+lease.Config.DoubleTapMs);}catch{return "engine-core-fault";}}else return "engine-state-invalid";}}
   return null; }
  /// <summary>
  /// Any change in the device list ends the run, since the binding was checked only at Start.
  /// </summary>
  private void OnDevicesChanged(){ RunLease lease=EnterSourceHandler();if(lease==null)return;try{FaultActive("engine-devices-changed",lease);}finally{ExitSourceHandler(lease);} }
  /// <summary>
  /// The source's fault text is not passed on; listeners receive engine-source-fault.
  /// </summary>
  private void OnSourceFault(string ignored){ RunLease lease=EnterSourceHandler();if(lease==null)return;try{FaultActive("engine-source-fault",lease);}finally{ExitSourceHandler(lease);} }
  private void Dispatch(List<PendingGesture> pending,RunLease lease){ if(pending==null)return;
   // Each item rechecks the lease, because earlier callbacks may have stopped or restarted the
   // engine.
   foreach(PendingGesture item in pending){ if(!IsLeaseCurrent(lease))return;string code=item.Event.Gesture==Gesture.Tap?"gesture-tap":(item.Event.Gesture==Gesture.Hold?"gesture-hold":"gesture-double-tap");
    // A press without a valid target skips dispatch but still reports the gesture to callbacks.
    if(!item.Target.IsValid){if(!PublishStatus(item.CaptureFailed?"action-target-failed":"action-target-invalid",lease))return;}
    else{long ticket=0;try{ticket=_dispatcher.Enqueue(item.Action.Clone(),item.Target,delegate{return IsLeaseCurrent(lease);});}catch{ticket=0;}
     if(ticket<=0){if(!PublishStatus("action-dispatch-rejected",lease))return;}else RegisterTicket(ticket,lease);}
    // A throwing gesture callback faults the run and skips the remaining items.
    if(!IsLeaseCurrent(lease))return; if(!InvokeGestureCallbacks(item.Event,code)){FaultActive(CallbackFaultCode,lease);return;} if(!IsLeaseCurrent(lease))return; } }
  /// <summary>
  /// _onGesture runs first, then each GestureFired handler in order; the first throw stops the
  /// rest.
  /// </summary>
  private bool InvokeGestureCallbacks(GestureEvent value,string code){ try{if(_onGesture!=null)_onGesture(value.KeyId,value.Gesture,code);Action<GestureEvent,string> handler=GestureFired;if(handler!=null)foreach(Delegate d in handler.GetInvocationList())((Action<GestureEvent,string>)d)(value,code);return true;}catch{return false;} }
  /// <summary>
  /// A throwing StateChanged handler faults the run, and false tells the caller to stop.
  /// </summary>
  private bool PublishStatus(string code,RunLease lease){ if(!IsLeaseCurrent(lease))return false;if(NotifyState(code))return true;FaultActive(CallbackFaultCode,lease);return false; }
  /// <summary>
  /// Raises the high-water mark and drops buffered results for lower tickets, which can no longer
  /// be claimed.
  /// </summary>
  private void RegisterTicket(long ticketId,RunLease lease){ ActionDispatchResult early=null;lock(_gate){ if(ticketId>_lastEngineTicket)_lastEngineTicket=ticketId;
    var expired=new List<long>();foreach(long key in _earlyResults.Keys)if(key<ticketId)expired.Add(key);for(int i=0;i<expired.Count;i++)_earlyResults.Remove(expired[i]);
    // A result that arrived before this call is claimed here; otherwise the ticket waits for
    // OnDispatcherResult.
    if(!OwnsLeaseLocked(lease))return;if(_earlyResults.TryGetValue(ticketId,out early))_earlyResults.Remove(ticketId);else _tickets.Add(ticketId); }
   if(early!=null)PublishDispatcherResult(early,lease); }
  /// <summary>
  /// Unregistered results above the high-water mark are buffered while a run is active and the
  /// buffer has room; those at or below it are dropped.
  /// </summary>
  private void OnDispatcherResult(ActionDispatchResult value){ if(value==null)return;RunLease lease=null;lock(_gate){ if(_disposed)return; if(_tickets.Remove(value.TicketId))lease=_ownerLease;else if(_ownerLease!=null&&value.TicketId>_lastEngineTicket&&_earlyResults.Count<MaxEarlyResults)_earlyResults[value.TicketId]=value; }
   if(lease!=null)PublishDispatcherResult(value,lease); }
  /// <summary>
  /// A missing result or an unlisted outcome is reported as action-failed.
  /// </summary>
  private void PublishDispatcherResult(ActionDispatchResult value,RunLease lease){ string code="action-failed";if(value.Result!=null){if(value.Result.Outcome==ActionOutcome.Completed)code="action-completed";else if(value.Result.Outcome==ActionOutcome.Partial)code="action-partial";else if(value.Result.Outcome==ActionOutcome.Cancelled)code="action-cancelled";else if(value.Result.Outcome==ActionOutcome.Skipped)code="action-skipped";} PublishStatus(code,lease); }
  private static BindingSnapshot SnapshotBinding(KeyboardDevice device){ return device==null?null:new BindingSnapshot(device.Path,device.Handle,device.IsSelectable,device.IsInternal); }
  /// <summary>
  /// The selected device must be selectable, external, have a real handle and match the config's
  /// DevicePath ignoring case.
  /// </summary>
  private static bool SelectedRowIsValid(Config config,BindingSnapshot binding){ return binding!=null&&binding.IsSelectable&&!binding.IsInternal&&binding.Handle!=IntPtr.Zero&&binding.Handle!=new IntPtr(-1)&&!string.IsNullOrEmpty(binding.Path)&&!string.IsNullOrEmpty(config.DevicePath)&&string.Equals(config.DevicePath,binding.Path,StringComparison.OrdinalIgnoreCase); }
  /// <summary>
  /// Lists empty or above 256 rows, or any row that throws on read, fail the check; null rows are
  /// skipped.
  /// </summary>
  private static bool HasUniqueCurrentBinding(IList<KeyboardDevice> rows,BindingSnapshot binding){ if(rows==null||binding==null)return false;int count;try{count=rows.Count;}catch{return false;}if(count==0||count>256)return false;int matched=0,pathMatches=0,handleMatches=0;for(int i=0;i<count;i++){BindingSnapshot row;try{row=SnapshotBinding(rows[i]);}catch{return false;}if(row==null)continue;bool pathMatch=string.Equals(row.Path,binding.Path,StringComparison.OrdinalIgnoreCase);bool handleMatch=row.Handle==binding.Handle;if(pathMatch)pathMatches++;if(handleMatch)handleMatches++;if(pathMatch&&handleMatch&&row.IsSelectable&&!row.IsInternal&&row.Handle!=IntPtr.Zero&&row.Handle!=new IntPtr(-1))matched++;}return matched==1&&pathMatches==1&&handleMatches==1; }
  /// <summary>
  /// All held entries must be down events for this device and generation with valid metadata and
  /// distinct key ids; an empty list passes with sequence 0 and no time.
  /// </summary>
  private static bool ValidateHeld(IList<RawEvent> held,IntPtr device,long generation,out HashSet<int> quarantine,out long lastSequence,out long lastTime,out bool hasTime){ quarantine=new HashSet<int>();lastSequence=0;lastTime=0;hasTime=false;if(held==null||held.Count>InputHeldKeys.MaxHeldKeys)return false;foreach(RawEvent value in held){if(!value.Down||value.Device!=device||value.Generation!=generation||value.Sequence<=0||value.TimestampMs<0||!KeyMetadata.IsValid(value.Scan,value.Ext,value.Vk))return false;int id=KeyUtil.MakeId(value.Scan,value.Ext);if(!quarantine.Add(id))return false;if(value.Sequence>lastSequence)lastSequence=value.Sequence;if(!hasTime||value.TimestampMs>lastTime)lastTime=value.TimestampMs;hasTime=true;}return true; }
  /// <summary>
  /// Returns null when not running, without taking _gate.
  /// </summary>
  private RunLease CurrentLease(){ return Volatile.Read(ref _running)==0?null:Interlocked.CompareExchange(ref _activeLease,null,null); }
  /// <summary>
  /// Claims the single source-handler slot; a wrong thread or an occupied slot faults the run and
  /// returns null.
  /// </summary>
  private RunLease EnterSourceHandler(){ RunLease lease=CurrentLease();if(lease==null)return null;string fault=null;lock(_gate){ if(!OwnsLeaseLocked(lease))return null;if(Thread.CurrentThread.ManagedThreadId!=_ownerThreadId)fault="engine-owner-thread";else if(_sourceHandlerLease!=null)fault="engine-input-reentrant";else _sourceHandlerLease=lease;}
   if(fault==null)return lease;FaultActive(fault,lease);return null; }
  /// <summary>
  /// Clears the slot only if this lease still holds it, so a newer run's slot is left alone.
  /// </summary>
  private void ExitSourceHandler(RunLease lease){ lock(_gate){ if(ReferenceEquals(_sourceHandlerLease,lease))_sourceHandlerLease=null;} }
  /// <summary>
  /// Lock-free check used outside _gate; the epoch and the active lease must both still name this
  /// run.
  /// </summary>
  private bool IsLeaseCurrent(RunLease lease){ return lease!=null&&Volatile.Read(ref _running)!=0&&Interlocked.Read(ref _epoch)==lease.Epoch&&ReferenceEquals(Interlocked.CompareExchange(ref _activeLease,null,null),lease); }
  /// <summary>
  /// Caller holds _gate; compares _ownerLease, which ClearState nulls under the same lock.
  /// </summary>
  private bool OwnsLeaseLocked(RunLease lease){ return Volatile.Read(ref _running)!=0&&ReferenceEquals(_ownerLease,lease)&&Interlocked.Read(ref _epoch)==lease.Epoch; }
  /// <summary>
  /// _transitionGate serializes transitions, including the CancelPending call made outside _gate.
  /// With an expected lease that no longer owns the run it returns -1, so only the first fault of a
  /// run is reported; Dispose's state always wins.
  /// </summary>
  private long ClearState(string state,RunLease expected){ long epoch; lock(_transitionGate){ lock(_gate){ if(expected!=null&&!OwnsLeaseLocked(expected))return -1;string next=(_disposed||state==DisposedState)?DisposedState:state;epoch=Interlocked.Increment(ref _epoch);Volatile.Write(ref _running,0);Interlocked.Exchange(ref _activeLease,null);if(_core!=null){try{_core.Reset();}catch{}}_core=null;_ownerLease=null;_sourceHandlerLease=null;_targets.Clear();_quarantine.Clear();_tickets.Clear();_earlyResults.Clear();_lastSequence=0;_lastLogicalTime=0;_hasLogicalTime=false;Interlocked.Exchange(ref _state,next);} try{_dispatcher.CancelPending();}catch{} } return epoch; }
  /// <summary>
  /// Reports only if this attempt is still current and nothing has been installed; always returns
  /// false.
  /// </summary>
  private bool RejectStart(long attempt,string reason){ lock(_gate){ if(_disposed||Interlocked.Read(ref _epoch)!=attempt||_ownerLease!=null)return false;Interlocked.Exchange(ref _state,FaultedState);} NotifyFaultSafely(reason);NotifyStateSafely(FaultedState);return false; }
  /// <summary>
  /// Stale leases are ignored, so concurrent faults notify once.
  /// </summary>
  private void FaultActive(string reason,RunLease lease){ if(ClearState(FaultedState,lease)<0)return;NotifyFaultSafely(reason);NotifyStateSafely(FaultedState); }
  private bool NotifyState(string code){ return Notify(StateChanged,code,false); }
  private void NotifyStateSafely(string code){ Notify(StateChanged,code,true); }
  private void NotifyFaultSafely(string code){ Notify(Faulted,code,true); }
  /// <summary>
  /// With swallow, every handler runs despite throws; without it, the first throw stops the loop
  /// and returns false.
  /// </summary>
  private static bool Notify(Action<string> handler,string code,bool swallow){ if(handler==null)return true;foreach(Delegate item in handler.GetInvocationList()){try{((Action<string>)item)(code);}catch{if(!swallow)return false;}}return true; }
  /// <summary>
  /// Notifies State rather than StoppedState, which is DisposedState after Dispose.
  /// </summary>
  public void Stop(){ ClearState(StoppedState,null);NotifyStateSafely(State); }
  /// <summary>
  /// The flag is set once under _gate, so repeated calls return early; each unsubscribe ignores its
  /// own exception.
  /// </summary>
  public void Dispose(){ lock(_gate){if(_disposed)return;_disposed=true;} try{_source.OnRawKey-=OnRawKey;}catch{}try{_source.OnWatermark-=OnWatermark;}catch{}try{_source.OnDevicesChanged-=OnDevicesChanged;}catch{}try{_source.OnFault-=OnSourceFault;}catch{}try{_dispatcher.ResultEvent-=OnDispatcherResult;}catch{}ClearState(DisposedState,null);NotifyStateSafely(DisposedState);}
  /// <summary>
  /// Per-key action copies taken at Start, so later config edits cannot change a running mapping.
  /// </summary>
  private sealed class MappingSnapshot {
   public readonly int KeyId;public readonly ActionDef Tap,Hold,DoubleTap;
   public MappingSnapshot(KeyMapping mapping){KeyId=mapping.KeyId;Tap=mapping.Tap.Clone();Hold=mapping.Hold.Clone();DoubleTap=mapping.DoubleTap.Clone();}
   public bool HasAnyAction{get{return IsMapped(Tap)||IsMapped(Hold)||IsMapped(DoubleTap);}}
   public bool Maps(Gesture gesture){return IsMapped(ActionFor(gesture));}
   /// <summary>
   /// Returns a fresh clone per call, so dispatched actions never share the snapshot's instances.
   /// </summary>
   public ActionDef CopyAction(Gesture gesture){ActionDef action=ActionFor(gesture);return IsMapped(action)?action.Clone():null;}
   ActionDef ActionFor(Gesture gesture){if(gesture==Gesture.Tap)return Tap;if(gesture==Gesture.Hold)return Hold;if(gesture==Gesture.DoubleTap)return DoubleTap;return null;}
   /// <summary>
   /// An action counts as mapped only if present, not "none", and of a known type.
   /// </summary>
   static bool IsMapped(ActionDef action){return action!=null&&action.Type!="none"&&ActionDef.IsKnownType(action.Type);}
  }
  private sealed class ConfigSnapshot {
   private readonly Dictionary<int,MappingSnapshot> _mappings;public readonly int HoldMs,DoubleTapMs;
   /// <summary>
   /// Only keys with at least one mapped action are kept, so Find returns null for keys whose
   /// actions are all unmapped.
   /// </summary>
   public ConfigSnapshot(Config config){HoldMs=config.HoldMs;DoubleTapMs=config.DoubleTapMs;_mappings=new Dictionary<int,MappingSnapshot>();foreach(KeyMapping mapping in config.Mappings){var snap=new MappingSnapshot(mapping);if(snap.HasAnyAction)_mappings.Add(snap.KeyId,snap);}}
   public MappingSnapshot Find(int keyId){MappingSnapshot mapping;return _mappings.TryGetValue(keyId,out mapping)?mapping:null;}
   public bool HasAny(int keyId){return Find(keyId)!=null;}
   public bool HasHold(int keyId){MappingSnapshot mapping=Find(keyId);return mapping!=null&&mapping.Maps(Gesture.Hold);}
   public bool HasDouble(int keyId){MappingSnapshot mapping=Find(keyId);return mapping!=null&&mapping.Maps(Gesture.DoubleTap);}
  }
  private sealed class BindingSnapshot { public readonly string Path;public readonly IntPtr Handle;public readonly bool IsSelectable,IsInternal;public BindingSnapshot(string path,IntPtr handle,bool selectable,bool isInternal){Path=path;Handle=handle;IsSelectable=selectable;IsInternal=isInternal;} }
  /// <summary>
  /// Identifies one run: its epoch, the source generation it was started on, and the binding and
  /// config snapshots its handlers read.
  /// </summary>
  private sealed class RunLease { public readonly long Epoch,SourceGeneration;public readonly BindingSnapshot Binding;public readonly ConfigSnapshot Config;public RunLease(long epoch,long sourceGeneration,BindingSnapshot binding,ConfigSnapshot config){Epoch=epoch;SourceGeneration=sourceGeneration;Binding=binding;Config=config;} }
  /// <summary>
  /// Target and CaptureFailed are fixed by the press's first down; Phase and PendingUntilMs change
  /// as the press is fed.
  /// </summary>
  private sealed class PressTarget { public readonly ActionTarget Target;public readonly bool CaptureFailed;public PressPhase Phase;public long PendingUntilMs;public PressTarget(ActionTarget target,bool captureFailed){Target=target;CaptureFailed=captureFailed;Phase=PressPhase.Down;} }
  /// <summary>
  /// Down is held; PendingTap is released and waiting for a second press; ConsumedDown had a Hold
  /// or DoubleTap fire and waits only for release.
  /// </summary>
  private enum PressPhase { Down,PendingTap,ConsumedDown }
  /// <summary>
  /// Copies the press's target and capture flag when the gesture fires, since a Tap removes the
  /// press from _targets before dispatch.
  /// </summary>
  private sealed class PendingGesture { public readonly GestureEvent Event;public readonly ActionDef Action;public readonly ActionTarget Target;public readonly bool CaptureFailed;public PendingGesture(GestureEvent value,ActionDef action,PressTarget target){Event=value;Action=action;Target=target.Target;CaptureFailed=target.CaptureFailed;} }
 }
}
