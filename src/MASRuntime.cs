/*
 * Drives MAS setup for one part across frames. Configure records the target InternalModel and
 * profile, retires a generated computer that no longer fits, and queues MAS props. Update then
 * runs Tick, which waits until the vessel and MAS are ready and then finds, adopts or creates one
 * flight computer. Tick starts that computer by reflection, starts each queued prop against it,
 * audits camera pages and action groups, and disables itself. Fail leaves the runtime terminal
 * until the next Configure. Computers this class created are removed by Tick after retirement, by
 * Fail, or by OnDestroy; native computers are left on the part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UniversalIVAEditor {
  public sealed class MASRuntime : MonoBehaviour {
    /// <summary>
    /// retiringComputer and retiringModel hold a replaced generated computer until its model is
    /// gone; profileHash is the signature of the profile's MODULE and is used to detect a changed
    /// profile.
    /// </summary>
    Part owner; InternalModel model; InternalModel retiringModel; PartModule computer; PartModule retiringComputer; ConfigNode profile; string profileHash; string computerWarning;
    /// <summary>
    /// retiredModels lets Manages keep claiming modules of earlier models until Unity destroys
    /// them; invokingProp is set only while a prop's start method runs.
    /// </summary>
    readonly HashSet<InternalModule> pending = new HashSet<InternalModule>(); readonly HashSet<InternalModel> retiredModels = new HashSet<InternalModel>(); bool terminal; int retireFrame; InternalModule invokingProp;
    public bool Manages(InternalModule module) => module != null && (module.internalModel == model || retiredModels.Contains(module.internalModel));
    public void Wake() { if (!terminal) enabled = true; }
    /// <summary>
    /// While a prop starts, a warning marks that prop's run; otherwise the key changes the computer
    /// status text reported in Tick.
    /// </summary>
    public void Warning(string key) { if (invokingProp != null) MASBootstrap.Run(invokingProp).Warning = true; else computerWarning = key; }
    public void Configure(Part part, InternalModel nextModel, ConfigNode nextProfile) {
      owner = part; var nextHash = Configuration.Signature(nextProfile.GetNode("MODULE"));
      // The last MAS computer on the part that this class did not create, if any.
      var found = MASBootstrap.Find(part).LastOrDefault(m => !MASBootstrap.Owned(m));
      // A generated computer is retired when the module signature changes or a native computer is
      // present, so Tick then either adopts the native one or creates one from the new profile.
      if (computer != null && MASBootstrap.Owned(computer) && (profileHash != nextHash || found != null)) Retire();
      if (model != null && model != nextModel) retiredModels.Add(model);
      // A retired computer whose model is kept waits for no destroy.
      model = nextModel; if (retiringModel == model) retiringModel = null; profile = Configuration.Copy(nextProfile); profileHash = nextHash; terminal = false; computerWarning = null; pending.Clear();
      if (found != null && retiringComputer != found) computer = found;
      if (part.FindModuleImplementing<ModuleCommand>() == null) { Fail("ModuleCommand is required by MAS; no command module was added"); return; }
      var deleted = model.GetComponent<DeletedPropVisibility>();
      // Inactive children are included; props hidden by DeletedPropVisibility are not queued.
      foreach (var module in model.GetComponentsInChildren<InternalModule>(true)) if (MASBootstrap.Api.PropStarts.ContainsKey(module.GetType()) && deleted?.Contains(module.transform) != true) Queue(module);
      Log.Trace("MAS automatic profile part=" + part.partInfo.name + " source=" + (profile.GetValue("source") ?? "snapshot") + " donor=" + (profile.GetValue("sourcePart") ?? "common defaults"));
      IntegrationState.Report(part, "MAS profile", "Automatically configured", found != null ? "Existing computer retained" : "Computer configuration prepared without additional setup"); enabled = true;
    }
    public void Queue(InternalModule module) {
      // After Fail, new props are marked failed instead of waiting; a prop whose run was already
      // attempted or failed is not queued again.
      var run = MASBootstrap.Run(module); if (terminal) { run.Failed = true; return; } if (run.Attempted || run.Failed) return; pending.Add(module); enabled = true;
    }
    void Retire() {
      // Removal is deferred to Tick, at least one frame later and after the old model is
      // destroyed; clearing computer makes Tick find or create another.
      if (computer == null || !MASBootstrap.Owned(computer)) return; retiringComputer = computer; retiringModel = model; retireFrame = Time.frameCount + 1; computer = null;
    }
    public void Stop() {
      // enabled stays true so Tick can finish removing the retired computer; with profile now
      // null, Tick then disables itself.
      if (model != null) retiredModels.Add(model); Retire(); model = null; profile = null; pending.Clear(); terminal = false; enabled = true;
    }
    /// <summary>
    /// A generated computer that never became ready is removed at once; a ready or native one
    /// stays.
    /// </summary>
    void Fail(string reason) { terminal = true; pending.Clear(); enabled = false; IntegrationState.Report(owner, "MAS", "Initialization unavailable", reason); if (computer != null && MASBootstrap.Owned(computer) && !MASBootstrap.Api.Ready(computer)) { var c = computer; computer = null; owner.RemoveModule(c); } }
    /// <summary>
    /// Any exception from Tick becomes a terminal failure, so a broken setup is not retried every
    /// frame.
    /// </summary>
    void Update() { try { Tick(); } catch (Exception e) { Fail(e.GetBaseException().Message); Log.Error("MAS runtime initialization", e); } }
    void Tick() {
      if (owner == null || !HighLogic.LoadedSceneIsFlight) { enabled = false; return; }
      retiredModels.RemoveWhere(m => m == null);
      // Unity's overloaded null check makes this wait until a replaced InternalModel is destroyed.
      // The retired computer is removed only then, and no earlier than the frame after Retire.
      // Nothing else advances until that happens.
      if (retiringComputer != null) { if (Time.frameCount <= retireFrame || retiringModel != null) return; var old = retiringComputer; retiringComputer = null; owner.RemoveModule(old); retiringModel = null; }
      if (profile == null || model == null || !IntegrationState.Owns(owner)) { enabled = false; return; }
      if (terminal) { enabled = false; return; }
      // Returning while still enabled retries next frame until the vessel is loaded, the part has
      // started with a persistent ID, RuntimeState is initialized and MAS reports persistent
      // variables loaded.
      if (owner.vessel == null || !owner.vessel.loaded || !owner.started || owner.persistentId == 0 || owner.GetComponent<RuntimeState>()?.Initialized != true || !(bool)MASBootstrap.Api.PersistentsLoaded.GetValue(null, null)) return;
      if (computer == null) {
        var candidates = MASBootstrap.Find(owner);
        // With two or more computers the choice is ambiguous, so none is adopted or created.
        if (candidates.Length > 1) { Fail("Multiple native MAS computers found; no additional computer was created"); return; }
        computer = candidates.LastOrDefault();
        if (computer == null) {
          var module = MASConfiguration.Sanitize(profile.GetNode("MODULE"));
          // The ID depends only on the part's persistent ID, so the same part gets the same
          // computer ID again.
          module.AddValue("flightComputerId", MASConfiguration.ComputerId(owner.persistentId));
          computer = owner.AddModule(module, true); if (computer == null) throw new InvalidOperationException("Cannot create MASFlightComputer"); MASBootstrap.RegisterOwned(computer, module);
        }
      }
      var computerRun = MASBootstrap.Run(computer);
      if (!MASBootstrap.Api.Ready(computer)) {
        // A start that was already attempted or failed is never repeated; a computer still not
        // ready after it is a failure.
        if (computerRun.Attempted || computerRun.Failed) { Fail("MAS computer did not finish initialization; see KSP.log"); return; }
        if (!computerRun.Begin(true)) { Fail("MAS computer initialization is already in progress"); return; }
        // Complete always runs and records success only if MAS reports the computer ready.
        try { MASBootstrap.Api.ComputerStart.Invoke(computer, null); } finally { computerRun.Complete(!computerRun.Failed && MASBootstrap.Api.Ready(computer)); }
        if (!MASBootstrap.Api.Ready(computer)) { computerRun.Failed = true; Fail("MAS computer Lua/proxy initialization failed"); return; }
      }
      IntegrationState.Report(owner, "MAS computer", computerWarning == null ? "Connected / actual operation unverified" : "Connected with configuration warnings", (MASBootstrap.Owned(computer) ? "Generated" : "Native reused") + " ID=" + MASBootstrap.Api.ComputerId.GetValue(computer));
      // Iterates over a copy because entries are removed inside the loop; props belonging to
      // another model are dropped.
      foreach (var prop in pending.ToArray()) {
        pending.Remove(prop);
        if (prop == null || prop.internalModel != model) continue;
        var run = MASBootstrap.Run(prop);
        if (run.Attempted || run.Failed || !run.Begin(true)) continue;
        // invokingProp routes Warning calls made during this start to this prop's run.
        run.Computer = computer; invokingProp = prop;
        try { MASBootstrap.Api.PropStarts[prop.GetType()].Invoke(prop, null); }
        catch (Exception e) { run.Failed = true; IntegrationState.Report(owner, MASBootstrap.Key(prop), "Prop initialization failed", e.GetBaseException().Message); }
        finally { run.Complete(!run.Failed); invokingProp = null; }
        // A prop that failed to start has its MAS destroy method called; errors there are only
        // traced.
        if (run.Failed && MASBootstrap.Api.PropDestroys.TryGetValue(prop.GetType(), out var destroy)) try { destroy.Invoke(prop, null); } catch (Exception e) { Log.Trace("MAS failed prop cleanup: " + e.GetBaseException().Message); }
      }
      // Runs once per enable; later props arrive through Queue, which enables the component again.
      AuditSources(); enabled = false;
    }
    void AuditSources() {
      if (owner.vessel == null) return;
      var modules = owner.vessel.parts.SelectMany(p => p.Modules.Cast<PartModule>()).ToArray();
      var catalog = PresetStore.Library; var pages = new HashSet<string>(StringComparer.Ordinal);
      // Collects every page named by MASMonitor modules on this model's props.
      foreach (var prop in model.props) if (prop != null && catalog.Props.TryGetValue(prop.propName ?? "", out var propNode)) foreach (var node in propNode.GetNodes("MODULE").Where(n => n.GetValue("name") == "MASMonitor")) foreach (var page in node.GetValues("page")) pages.Add(page);
      // A camera page is reported only when no part on the vessel has a MASCamera module.
      if (GameDatabase.Instance.GetConfigs("MAS_PAGE").Any(p => pages.Contains(p.config.GetValue("name")) && p.config.GetNodes("CAMERA").Length > 0) && !modules.Any(m => m.GetType().FullName == "AvionicsSystems.MASCamera")) IntegrationState.Report(owner, "MAS camera pages", "Camera source missing", "MASCamera is required for these video pages; RPM/HullCam outputs are not automatically converted");
      // Action groups are kept as configured and are only reported as unverified.
      foreach (var group in profile.GetNode("MODULE").GetNodes("MAS_ACTION_GROUP")) IntegrationState.Report(owner, "MAS action group " + group.GetValue("id"), "Configuration retained / operation unverified", "Source-specific targets must exist on this vessel");
    }
    /// <summary>
    /// Only computers this class created are removed; native ones stay with the part.
    /// </summary>
    void OnDestroy() { pending.Clear(); if (owner == null) return; if (computer != null && MASBootstrap.Owned(computer)) owner.RemoveModule(computer); if (retiringComputer != null && MASBootstrap.Owned(retiringComputer)) owner.RemoveModule(retiringComputer); }
  }
}
