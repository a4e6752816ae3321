/*
 * Stores a preset for each part on disk and injects it into the game's internal-model creation
 * through Harmony patches. PresetStore caches the parsed Catalog, resolves a part's preset
 * (through RevivaIntegration when it is installed), and writes preset or disabled files atomically
 * with rotating backups. Bootstrap's patches run in order: Prepare and BeforeCreate swap the
 * internal config before the model is built, AfterCreate applies the layout, and Initialized and
 * Spawned check the lifecycle. SpawnFailed and Recover fall back to the original config, with
 * RuntimeState on each part carrying the snapshot, original config and flags between hooks.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace UniversalIVAEditor {
public static class PresetStore {
  /// <summary>
  /// Lazily loaded catalog; null means the next Library access reads it again from disk.
  /// </summary>
  static Catalog cached;
  public static Catalog Library { get { return cached ?? (cached = Catalog.Read()); } }
  /// <summary>
  /// Both this cache and RevivaIntegration's are dropped, so files written by Save or Disable are
  /// seen on the next read.
  /// </summary>
  public static void Invalidate() { cached = null; RevivaIntegration.Invalidate(); }
  public static ConfigNode Resolve(Part part) {
    if (RevivaIntegration.Installed) return RevivaIntegration.Resolve(part);
    return Default(part);
  }
  public static ConfigNode Default(Part part) {
    Catalog c = Library; string id;
    // Returns null when the part is listed as disabled or has no default entry; a disabled entry
    // wins even if a default also exists.
    if (c.Disabled.Contains(part.partInfo.name) || !c.Defaults.TryGetValue(part.partInfo.name, out id)) return null;
    return c.Snapshot(id, part.partInfo.name, part.CrewCapacity, true);
  }
  /// <summary>
  /// Each part name maps to one escaped file under Active, for example "Mk1 Pod" becomes
  /// "Mk1%20Pod.cfg", so Save and Disable overwrite each other's record for the same part.
  /// </summary>
  static string FileFor(string name) { return Path.Combine(Catalog.UserDirectory, "Active", Uri.EscapeDataString(name) + ".cfg"); }
  public static void Save(Part part, ConfigNode data) {
    // The preset is transformed, validated, version-checked and preflighted before anything
    // touches disk, so a rejected preset throws and leaves the existing file as it was.
    data = MASBootstrap.ForSave(data, Library, part);
    Library.Validate(data, part.partInfo.name, part.CrewCapacity, true);
    if (data.GetValue("version") != "2") throw new FormatException("Unsupported preset format; version 2 required");
    LayoutEngine.Preflight(data, Library);
    EditSession s = new EditSession(data);
    // ownsIVA is stripped and ForkIds is called before the id is read below, so UIVA_DEFAULT
    // refers to the id as it stands after ForkIds.
    s.Data.RemoveValues("ownsIVA"); s.ForkIds();
    ConfigNode doc = Catalog.Document(s.Data), def = doc.AddNode("UIVA_DEFAULT");
    // A new GUID per save gives every written default entry a distinct id.
    def.AddValue("version", 2); def.AddValue("id", "active." + Guid.NewGuid().ToString("N"));
    def.AddValue("part", part.partInfo.name); def.AddValue("preset", s.Data.GetValue("id")); def.AddValue("managed", "true");
    AtomicWrite(FileFor(part.partInfo.name), Configuration.FileText(doc));
    Invalidate(); RevivaIntegration.Refresh(); Log.Trace("Saved part-wide preset " + part.partInfo.name);
  }
  public static void Disable(string partName) {
    // Restoring the original is recorded as a UIVA_DISABLED entry in the same file rather than by
    // deleting it, which makes Default return null for that part.
    ConfigNode d = new ConfigNode(); d.AddNode("UIVA_DISABLED").AddValue("part", partName);
    AtomicWrite(FileFor(partName), Configuration.FileText(d)); Invalidate(); RevivaIntegration.Refresh();
  }
  public static void AtomicWrite(string path, string text) {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    // The GUID keeps concurrent writes to the same target from sharing a temp file, and the temp
    // sits beside the target for File.Replace and File.Move.
    string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      File.WriteAllText(temp, text, System.Text.Encoding.UTF8);
      // The written text is parsed again before it replaces anything; if it fails, the throw skips
      // the replace and the finally removes the temp file.
      ConfigNode check = ConfigNode.Load(temp); if (check == null || !check.HasData) throw new FormatException("Written cfg could not be parsed");
      // The replaced file is kept as a backup named with a 17-digit yyyyMMddHHmmssfff stamp, the
      // exact form PruneBackups looks for.
      if (File.Exists(path)) File.Replace(temp, path, path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak");
      else File.Move(temp, path);
      PruneBackups(path);
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
  public static void PruneBackups(string path) {
    // The prefix includes the trailing dot, so only backups of this exact file name are
    // considered.
    string dir = Path.GetDirectoryName(Path.GetFullPath(path)), prefix = Path.GetFileName(path) + ".";
    // Fixed-width digit stamps sort ordinally in time order, so descending name order is newest
    // first and Skip(3) leaves the three newest backups in place.
    foreach (string item in Directory.GetFiles(dir, "*.bak").Where(delegate(string file) {
      string name = Path.GetFileName(file);
      if (!name.StartsWith(prefix, StringComparison.Ordinal) || !name.EndsWith(".bak", StringComparison.Ordinal)) return false;
      // The stamp is the name minus the prefix and the four characters of ".bak"; a name like
      // "Pod.cfg.old.bak" gives "old" and is ignored.
      string stamp = name.Substring(prefix.Length, name.Length - prefix.Length - 4);
      return stamp.Length == 17 && stamp.All(char.IsDigit);
    }).OrderByDescending(delegate(string file) { return Path.GetFileName(file); }, StringComparer.Ordinal).Skip(3)) {
      // Delete failures are only logged, so a locked backup does not fail a save whose file has
      // already been replaced.
      try { File.Delete(item); }
      catch (IOException e) { Log.Info("Backup cleanup skipped: " + e.Message); }
      catch (UnauthorizedAccessException e) { Log.Info("Backup cleanup skipped: " + e.Message); }
    }
  }
}

public sealed class PartTarget {
  public readonly Part part;
  public PartTarget(Part p) { part = p; }
  /// <summary>
  /// Resolve can return null through the Reviva path, in which case the local default is tried;
  /// null if neither has a preset.
  /// </summary>
  public ConfigNode Snapshot { get { return PresetStore.Resolve(part) ?? PresetStore.Default(part); } }
  /// <summary>
  /// The same ProbeControlRoom rule is enforced in Prepare, so presets are refused both when saved
  /// and when applied.
  /// </summary>
  public void Commit(ConfigNode data) { if (part.Modules.Contains("ProbeControlRoomPart")) throw new FormatException("ProbeControlRoom is unsupported"); PresetStore.Save(part, data); }
  public void RestoreOriginal() { PresetStore.Disable(part.partInfo.name); }
}

public sealed class RuntimeState : MonoBehaviour {
  /// <summary>
  /// Selection holds the signature from RevivaIntegration; when it changes, Prepare clears the
  /// failure and progress flags.
  /// </summary>
  public ConfigNode Snapshot, Original; public bool Failed, Initialized, Spawned; public string Selection;
}

[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class Bootstrap : MonoBehaviour {
  public void Awake() {
    // Runs once at startup and survives scene loads, so the patches stay installed for the whole
    // session.
    DontDestroyOnLoad(gameObject); var harmony = new HarmonyLib.Harmony("local.universalivaeditor");
    Patch(harmony, typeof(Part), "CreateInternalModel", "Prepare", null);
    Patch(harmony, typeof(Part), "AddInternalPart", "BeforeCreate", "AfterCreate");
    Patch(harmony, typeof(InternalModel), "Initialize", null, "Initialized");
    Patch(harmony, typeof(Part), "SpawnIVA", null, "Spawned");
    // As a finalizer, SpawnFailed sees any exception thrown from SpawnIVA, including the one
    // Spawned throws, and can swallow it by returning null.
    harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Part), "SpawnIVA"), finalizer: new HarmonyLib.HarmonyMethod(typeof(Bootstrap), "SpawnFailed"));
    // This prefix may replace the transform argument with a marker child carrying the seat's
    // configured view rotation.
    harmony.Patch(HarmonyLib.AccessTools.Method(typeof(InternalCamera), "SetTransform", new Type[] { typeof(Transform), typeof(bool) }), new HarmonyLib.HarmonyMethod(typeof(Bootstrap), "SeatView"));
    Log.Trace("RPM integration hooks deferred until MainMenu assembly loading completes");
    Log.Info("0.5.3 public release part preset editor loaded");
  }
  static void Patch(HarmonyLib.Harmony h, Type type, string method, string before, string after) {
    // A null hook name leaves that side of the method unpatched.
    h.Patch(HarmonyLib.AccessTools.Method(type, method),
      before == null ? null : new HarmonyLib.HarmonyMethod(typeof(Bootstrap), before),
      after == null ? null : new HarmonyLib.HarmonyMethod(typeof(Bootstrap), after));
  }
  static void Prepare(Part __instance) {
    // The original internal config is captured only once, so later swaps of internalConfig by this
    // class never overwrite it.
    RuntimeState state = __instance.GetComponent<RuntimeState>() ?? __instance.gameObject.AddComponent<RuntimeState>();
    if (state.Original == null) state.Original = __instance.partInfo.internalConfig == null ? new ConfigNode("INTERNAL") : Configuration.Copy(__instance.partInfo.internalConfig);
    string signature = RevivaIntegration.Selection(__instance);
    if (state.Selection != signature) { state.Failed = false; state.Initialized = false; state.Spawned = false; state.Selection = signature; }
    // A failed part skips resolution and keeps its original IVA until its selection signature
    // changes.
    if (state.Failed) return;
    try {
      bool hadSelection = state.Snapshot != null;
      state.Snapshot = PresetStore.Resolve(__instance);
      if (state.Snapshot == null) {
        // A part that had a preset but now resolves none resets its runtime pieces and, without
        // Reviva, gets its original config back.
        if (hadSelection) { RuntimeEVA.Reset(__instance); RuntimeCameras.Reset(__instance); MASBootstrap.Reset(__instance); if (!RevivaIntegration.Installed) { __instance.partInfo = new AvailablePart(__instance.partInfo); __instance.partInfo.internalConfig = Configuration.Copy(state.Original); } }
        return;
      }
      if (state.Snapshot.GetValue("version") != "2") throw new FormatException("Unsupported preset format; version 2 required");
      if (__instance.Modules.Contains("ProbeControlRoomPart")) throw new FormatException("ProbeControlRoom is unsupported");
      LayoutEngine.Preflight(state.Snapshot, PresetStore.Library);
      // Only the internal name from UIVA_LAYOUT is passed on; props, seats and the rest are
      // applied later in AfterCreate.
      ConfigNode icfg = new ConfigNode("INTERNAL"); icfg.AddValue("name", state.Snapshot.GetNode("UIVA_LAYOUT").GetValue("internal"));
      // The config is set on a new AvailablePart assigned to this part instead of on the existing
      // instance.
      __instance.partInfo = new AvailablePart(__instance.partInfo);
      __instance.partInfo.internalConfig = icfg;
      Log.Trace("Creating part=" + __instance.partInfo.name + " IVA=" + icfg.GetValue("name"));
    } catch (Exception e) {
      // Failed makes every later hook skip this part, and the original config is put back before
      // the model is created.
      state.Failed = true; state.Snapshot = null;
      __instance.partInfo = new AvailablePart(__instance.partInfo);
      __instance.partInfo.internalConfig = Configuration.Copy(state.Original);
      Log.Error("Preset rejected before internal creation; original configuration restored", e);
    }
  }
  static void BeforeCreate(Part __instance, ref ConfigNode __0) {
    Prepare(__instance); RuntimeState state = __instance.GetComponent<RuntimeState>();
    // __0 is the config passed to AddInternalPart: the original after a failure, otherwise a
    // name-only INTERNAL node from the preset.
    if (state != null && state.Failed) __0 = Configuration.Copy(state.Original);
    else if (state?.Snapshot != null) { __0 = new ConfigNode("INTERNAL"); __0.AddValue("name", state.Snapshot.GetNode("UIVA_LAYOUT").GetValue("internal")); }
  }
  static void AfterCreate(Part __instance, ref InternalModel __result) {
    RuntimeState state = __instance.GetComponent<RuntimeState>();
    // Nothing is done without a preset, after a failure, or when no model was created.
    if (state?.Snapshot == null || state.Failed || __result == null) return;
    try {
      InternalModel source = PartLoader.GetInternalPart(state.Snapshot.GetNode("UIVA_LAYOUT").GetValue("internal"));
      __result.part = __instance;
      // The RPM provider is prepared when the model already holds a JSI-namespace module, or any
      // added prop's library entry has a module whose name starts with JSI or is
      // RasterPropMonitor.
      if (__result.GetComponentsInChildren<InternalModule>(true).Any(m => m.GetType().Namespace == "JSI") || state.Snapshot.GetNode("UIVA_LAYOUT").GetNodes("PROP_ADD")
          .Any(n => PresetStore.Library.Props.TryGetValue(n.GetValue("name"), out ConfigNode d) && d.GetNodes("MODULE").Any(m => (m.GetValue("name") ?? "").StartsWith("JSI", StringComparison.Ordinal) || m.GetValue("name") == "RasterPropMonitor")))
        RPMProviderBootstrap.Prepare(__instance);
      LayoutEngine.RebindInstance(__result, source, PresetStore.Library);
      // Rebinding to the source model comes first; Apply returns the view transform that
      // RuntimeEVA needs.
      Transform view = LayoutEngine.Apply(__result, state.Snapshot, PresetStore.Library);
      MASBootstrap.Prepare(__instance, __result, state.Snapshot, PresetStore.Library);
      RuntimeEVA.Apply(__instance, __result, view, state.Snapshot);
      RuntimeCameras.Apply(__instance, state.Snapshot);
      (__result.GetComponent<IntegrationAudit>() ?? __result.gameObject.AddComponent<IntegrationAudit>()).Model = __result;
      Log.Trace("Layout prepared; waiting for initialization and crew spawn: " + __instance.partInfo.name);
    } catch (Exception e) { __result = Recover(__instance, state, __result, "layout application", e, true); }
  }
  /// <summary>
  /// Marks the part failed, resets runtime pieces, destroys the failed model and builds one from
  /// Original; it returns null if Original has no name or that build throws.
  /// </summary>
  static InternalModel Recover(Part part, RuntimeState state, InternalModel failed, string stage, Exception error, bool initializeBeforeDisposal) {
    state.Failed = true; state.Initialized = false; state.Spawned = false;
    RuntimeCameras.Reset(part); RuntimeEVA.Reset(part); MASBootstrap.Reset(part);
    Log.Error("IVA failed at " + stage + "; recovering original for " + part.partInfo.name, error);
    // The failed model is initialized before disposal only when asked and only for a part on a
    // vessel.
    if (failed != null && initializeBeforeDisposal && part.vessel != null) { try { failed.Initialize(part); } catch (Exception e) { Log.Error("Recovery lifecycle initialization", e); } }
    part.partInfo = new AvailablePart(part.partInfo);
    part.partInfo.internalConfig = Configuration.Copy(state.Original);
    part.internalModel = null;
    if (failed != null) { failed.gameObject.SetActive(false); UnityEngine.Object.Destroy(failed.gameObject); }
    InternalModel recovered = null;
    try { if (state.Original.HasValue("name")) recovered = part.AddInternalPart(Configuration.Copy(state.Original)); }
    catch (Exception e) { Log.Error("Original IVA recovery failed", e); }
    Log.Trace("Original IVA recovery result=" + (recovered == null ? "none" : recovered.internalName));
    return recovered;
  }
  /// <summary>
  /// Returning null swallows the exception, while returning it lets SpawnIVA's failure propagate.
  /// </summary>
  static Exception SpawnFailed(Part __instance, Exception __exception) {
    if (__exception == null) return null;
    RuntimeState state = __instance.GetComponent<RuntimeState>();
    if (state?.Snapshot == null || state.Failed) return __exception;
    // If the retried SpawnIVA throws, this finalizer runs again, finds Failed set and returns that
    // exception, which the catch below logs and returns.
    if (Recover(__instance, state, __instance.internalModel, "initialization / crew spawn", __exception, false) != null) {
      try { __instance.SpawnIVA(); } catch (Exception e) { Log.Error("Original IVA crew recovery failed", e); return e; }
    }
    // When recovery produced no model, the original exception is still swallowed.
    return null;
  }
  static void Initialized(InternalModel __instance) {
    // Retire and RuntimeEVA run for every model, whether or not a preset applies.
    __instance.GetComponent<DeletedPropVisibility>()?.Retire();
    RuntimeEVA.Initialized(__instance);
    RuntimeState state = __instance.part?.GetComponent<RuntimeState>();
    if (state?.Snapshot == null || state.Failed) return;
    foreach (string warning in PropIntegration.Warnings(state.Snapshot.GetNode("UIVA_LAYOUT"), PresetStore.Library, __instance.part)) Log.Info("Integration: " + warning);
    PropIntegration.FlightDiagnostics(state.Snapshot.GetNode("UIVA_LAYOUT"), PresetStore.Library);
    // Spawned requires this flag, so a model that never initialized counts as a failed spawn.
    state.Initialized = true; Log.Trace("Initialized IVA=" + __instance.internalName + " props=" + __instance.props.Count + " seats=" + __instance.seats.Count);
  }
  static void Spawned(Part __instance) {
    RuntimeState state = __instance.GetComponent<RuntimeState>();
    if (state?.Snapshot == null || state.Failed) return;
    if (__instance.internalModel != null) RuntimeEVA.Initialized(__instance.internalModel);
    int expected = __instance.protoModuleCrew.Count; int spawned = __instance.internalModel?.seats.Count(s => s.kerbalRef != null) ?? 0;
    // For example 3 crew and 2 occupied seats gives false, and the throw below reaches
    // SpawnFailed, which recovers the original IVA.
    state.Spawned = __instance.internalModel != null && state.Initialized && spawned >= expected;
    if (!state.Spawned) throw new InvalidOperationException("IVA creation did not complete crew assignment: " + spawned + "/" + expected);
    Log.Trace("Crew spawn complete part=" + __instance.partInfo.name + " success=" + state.Spawned + " occupied=" + (__instance.internalModel?.seats.Count(s => s.kerbalRef != null) ?? 0));
  }
  static void SeatView(ref Transform __0) {
    if (__0 == null) return;
    // Only a kerbal's own eye transform is redirected; any other transform passes through
    // unchanged.
    Kerbal kerbal = __0.GetComponentInParent<Kerbal>(); if (kerbal == null || kerbal.eyeTransform != __0) return;
    Part part = kerbal.InPart; RuntimeState state = part?.GetComponent<RuntimeState>();
    if (state?.Snapshot == null || state.Failed || part.internalModel == null) return;
    // The seat index is compared with each SEAT node's slot value as text, so "1" matches the
    // second seat.
    int slot = part.internalModel.seats.FindIndex(s => s.kerbalRef == kerbal);
    ConfigNode seat = state.Snapshot.GetNode("UIVA_LAYOUT").GetNodes("SEAT").FirstOrDefault(s => s.GetValue("slot") == slot.ToString());
    if (seat == null) return;
    Transform marker = __0.Find("UIVA_ViewOrientation");
    // The marker child is created once per eye and reused, with its local rotation rewritten on
    // every call.
    if (marker == null) { marker = new GameObject("UIVA_ViewOrientation").transform; marker.SetParent(__0, false); }
    marker.localRotation = Configuration.Rotation(seat, "viewRotation"); __0 = marker;
  }
}
}
