/*
 * Builds camera anchors and HullCam camera modules on flight parts from the INTEGRATION/CAMERA
 * nodes of a part snapshot, and keeps those modules out of saved part data. Apply reads the
 * enabled configs and reuses or adds one live RuntimeCameras component. It calls Connect for each
 * config, then prunes anchors and UIVA_-named HullCam modules that no config still wants. Harmony
 * patches, installed once by InstallHull, track which HullCam modules have started and strip UIVA_
 * modules from ProtoPartSnapshot data. Vessel-modified events set a dirty flag, which LateUpdate
 * turns into a fresh Apply; Reset retires the component and removes owned modules.
 */
namespace UniversalIVAEditor
{
    using HarmonyLib;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    public sealed class RuntimeCameras : MonoBehaviour
    {
        /// <summary>
        /// Public and non-public instance members, used for reflective reads of fields on
        /// third-party modules.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// The HullCam zoom module type found among loaded assemblies, or null when no loaded
        /// assembly defines it.
        /// </summary>
        static Type hullType;
        /// <summary>
        /// Set only after every patch succeeds, so a failed or skipped install is retried on the
        /// next call.
        /// </summary>
        static bool hullPatched;
        Part owner;
        /// <summary>
        /// Set by Start and VesselModified, and consumed once per LateUpdate.
        /// </summary>
        bool dirty;
        /// <summary>
        /// Set when an anchor is created, reparented or removed, or when the vessel differs from
        /// the last Apply; it triggers RefreshViews.
        /// </summary>
        bool camerasChanged;
        /// <summary>
        /// Marks a component that Reset is destroying, so Current ignores it until Unity's deferred
        /// Destroy takes effect.
        /// </summary>
        bool retiring;
        Vessel configuredVessel;
        /// <summary>
        /// Bumped on each Apply and each modification of the owner's vessel; callers compare it to
        /// detect changes.
        /// </summary>
        int revision;
        /// <summary>
        /// Anchors created by Connect, named slot for rpm or UIVA_Anchor_ plus slot otherwise;
        /// entries can turn null once Unity destroys them.
        /// </summary>
        readonly List<GameObject> anchors = new List<GameObject>();
        /// <summary>
        /// Holds the vessel a HullCam module had at its first OnStart, so Connect can move the
        /// CleanUp subscription when the vessel changes.
        /// </summary>
        sealed class HullReady
        {
            public Vessel Vessel;
        }
        /// <summary>
        /// Weakly keyed, so entries go away with their modules; an entry means HullStart has
        /// already let OnStart run once.
        /// </summary>
        static readonly ConditionalWeakTable<PartModule, HullReady> started = new ConditionalWeakTable<PartModule, HullReady>();

        /// <summary>
        /// Returns the first non-retiring component on the part, or null.
        /// </summary>
        static RuntimeCameras Current(Part part)
        {
            return Enumerable.FirstOrDefault(part.GetComponents<RuntimeCameras>(), delegate (RuntimeCameras state) { return !state.retiring; });
        }
        public static int Revision(Part part)
        {
            var state = Current(part);
            return state == null ? 0 : state.revision;
        }
        public static void InstallHull(Harmony harmony)
        {
            try { InstallHullCore(harmony); }
            catch (Exception exception) { Log.Error("HullCam integration API unsupported; camera adapter disabled", exception); }
        }
        static void InstallHullCore(Harmony harmony)
        {
            if (hullPatched) return;
            hullType = Enumerable.Select(AssemblyLoader.loadedAssemblies, delegate (AssemblyLoader.LoadedAssembly item) { return item.assembly.GetType("HullcamVDS.MuMechModuleHullCameraZoom"); })
                .FirstOrDefault(delegate (Type type) { return type != null; });
            // HullCam absent: nothing is patched and hullPatched stays false, so each later call
            // scans the assemblies again.
            if (hullType == null) return;
            foreach (var field in new[] { "cameraName", "cameraPosition", "cameraForward", "cameraUp", "cameraTransformName" })
                if (hullType.GetField(field, Flags) == null) throw new NotSupportedException("Missing HullCam field: " + field);
            var start = HarmonyLib.AccessTools.Method(hullType, "OnStart");
            // Narrows the lookup to the OnStart overload declared on that type with one StartState
            // parameter, so the patch lands on that exact method.
            start = start.DeclaringType.GetMethod(start.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new Type[] { typeof(PartModule.StartState) }, null);
            harmony.Patch(start, prefix: new HarmonyLib.HarmonyMethod(typeof(RuntimeCameras), "HullStart"));
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(ProtoPartSnapshot), "Save"), postfix: new HarmonyLib.HarmonyMethod(typeof(RuntimeCameras), "StripOwnedModules"));
            // Patches only the constructors whose first parameter is a Part, i.e. snapshots built
            // from a live part.
            foreach (var constructor in typeof(ProtoPartSnapshot).GetConstructors().Where(delegate (ConstructorInfo item) { var parameters = item.GetParameters(); return parameters.Length != 0 && parameters[0].ParameterType == typeof(Part); }))
                harmony.Patch(constructor, postfix: new HarmonyLib.HarmonyMethod(typeof(RuntimeCameras), "StripSnapshotOwned"));
            hullPatched = true;
        }
        /// <summary>
        /// Harmony prefix: returning false skips the real OnStart. Every module's first call is
        /// recorded and allowed. Later calls are skipped only for UIVA_ modules, so a module
        /// Connect already started is not started again by the game.
        /// </summary>
        static bool HullStart(PartModule __instance)
        {
            var owned = ((Field(__instance, "cameraName") as string) ?? "").StartsWith("UIVA_", StringComparison.Ordinal);
            HullReady ready;
            if (started.TryGetValue(__instance, out ready)) return !owned;
            started.Add(__instance, new HullReady { Vessel = __instance.vessel });
            return true;
        }
        /// <summary>
        /// Returns null when the runtime type has no such field.
        /// </summary>
        static object Field(object instance, string name) { return instance.GetType().GetField(name, Flags)?.GetValue(instance); }
        /// <summary>
        /// Matches by full type name, covering both the zoom module and the plain camera module.
        /// </summary>
        static bool Hull(PartModule module) { return module.GetType().FullName == "HullcamVDS.MuMechModuleHullCameraZoom" || module.GetType().FullName == "HullcamVDS.MuMechModuleHullCamera"; }
        static bool Owned(PartModule module) { return module != null && Hull(module) && ((Field(module, "cameraName") as string) ?? "").StartsWith("UIVA_", StringComparison.Ordinal); }
        /// <summary>
        /// Drops owned modules from snapshots built from a live part, so they are recreated by
        /// Apply rather than persisted.
        /// </summary>
        static void StripSnapshotOwned(ProtoPartSnapshot __instance)
        {
            __instance.modules?.RemoveAll(delegate (ProtoPartModuleSnapshot module) { return Owned(module.moduleRef); });
        }
        /// <summary>
        /// __0 is the node written by Save. The owned flags line up with the modules list by
        /// position, and TransientIndices maps them onto the MODULE node list before those nodes
        /// are removed.
        /// </summary>
        static void StripOwnedModules(ProtoPartSnapshot __instance, ConfigNode __0)
        {
            var owned = __instance.modules.Select(delegate (ProtoPartModuleSnapshot module) { return Owned(module.moduleRef); }).ToArray();
            if (!owned.Any(delegate (bool value) { return value; })) return;
            var nodes = __0.GetNodes("MODULE");
            var indices = IntegrationPersistence.TransientIndices(nodes.Select(delegate (ConfigNode node) { return node.GetValue("name"); }).ToArray(), __instance.modules.Select(delegate (ProtoPartModuleSnapshot module) { return module.moduleName; }).ToArray(), owned);
            foreach (var index in indices) __0.RemoveNode(nodes[index]);
        }
        /// <summary>
        /// Lists selectable camera names: in the editor from the whole ship, in flight from the
        /// vessel's parts, or from the selected part alone when it has no vessel.
        /// </summary>
        public static string[] Choices(Part selected, string source)
        {
            var parts = HighLogic.LoadedSceneIsEditor ? EditorLogic.SortedShipList.ToArray() : (selected.vessel == null ? new[] { selected } : selected.vessel.parts.ToArray());
            if (source == "existing-hullcam")
                return Enumerable.SelectMany(parts, delegate (Part part) { return part.Modules.Cast<PartModule>(); })
                .Where(Hull).Select(delegate (PartModule module) { return Field(module, "cameraName") as string; }).Where(delegate (string name) { return !string.IsNullOrEmpty(name); }).Distinct().ToArray();
            // RPM names join cameraIDPrefix with the current value, e.g. prefix "ExtCam" and
            // current 2 give "ExtCam2".
            return Enumerable.SelectMany(parts, delegate (Part part) { return part.Modules.Cast<PartModule>(); })
                .Where(delegate (PartModule module) { return module.GetType().FullName == "JSI.JSIExternalCameraSelector"; })
                .Select(delegate (PartModule module) { return (Field(module, "cameraIDPrefix") as string) + Field(module, "current"); }).Distinct().ToArray();
        }
        public static void Apply(Part part, ConfigNode snapshot)
        {
            if (HighLogic.LoadedSceneIsEditor) return;
            // A camera counts unless its enabled value is exactly "false"; a missing value counts
            // as enabled.
            var configs = (snapshot.GetNode("INTEGRATION")?.GetNodes("CAMERA") ?? new ConfigNode[0]).Where(delegate (ConfigNode camera) { return camera.GetValue("enabled") != "false"; }).ToArray();
            var state = Current(part);
            // Nothing to build and nothing to tear down.
            if (configs.Length == 0 && state == null) return;
            if (state == null) state = part.gameObject.AddComponent<RuntimeCameras>();
            state.owner = part;
            state.revision++;
            state.anchors.RemoveAll(delegate (GameObject item) { return item == null; });
            // Recomputed on every Apply; a vessel change alone forces a view refresh.
            state.camerasChanged = state.configuredVessel != part.vessel;
            state.configuredVessel = part.vessel;
            foreach (var config in configs)
            {
                var slot = config.GetValue("slot");
                // Modules present before Connect, so a failure removes only the owned modules that
                // this attempt added.
                var before = new HashSet<PartModule>(part.Modules.Cast<PartModule>());
                try { state.Connect(config); }
                catch (Exception exception)
                {
                    // Rolls back the slot's anchor under either naming scheme, since the provider
                    // may be what failed.
                    foreach (var anchor in state.anchors.Where(delegate (GameObject item) { return item != null && (item.name == slot || item.name == "UIVA_Anchor_" + slot); }).ToArray())
                    { state.anchors.Remove(anchor); GameObject.DestroyImmediate(anchor); state.camerasChanged = true; }
                    foreach (var created in part.Modules.Cast<PartModule>().Where(Owned).Where(delegate (PartModule module) { return !before.Contains(module); }).ToArray()) part.RemoveModule(created);
                    IntegrationState.Report(part, "Camera " + slot, exception is NotSupportedException ? "Not installed / incompatible API" : "Camera source missing / initialization failed", exception.GetBaseException().Message);
                }
            }
            // Removes anchors whose name matches no config's expected anchor name, such as slots
            // that were deleted or disabled.
            foreach (var anchor in state.anchors.Where(delegate (GameObject item) { return item != null && !configs.Any(delegate (ConfigNode config) { return item.name == (config.GetValue("provider") == "rpm" ? config.GetValue("slot") : "UIVA_Anchor_" + config.GetValue("slot")); }); }).ToArray()) { state.anchors.Remove(anchor); GameObject.DestroyImmediate(anchor); state.camerasChanged = true; }
            if (state.camerasChanged) state.RefreshViews();
            foreach (var module in part.Modules.Cast<PartModule>().Where(Hull).Where(delegate (PartModule candidate) { return ((Field(candidate, "cameraName") as string) ?? "").StartsWith("UIVA_", StringComparison.Ordinal); }).ToArray())
            {
                // Strips the "UIVA_" prefix, e.g. "UIVA_Nose" gives slot "Nose". Modules without a
                // matching local hullcam config are removed.
                var slot = ((string)Field(module, "cameraName")).Substring(5);
                if (!configs.Any(delegate (ConfigNode config) { return config.GetValue("slot") == slot && config.GetValue("provider") == "hullcam" && config.GetValue("source") == "local"; })) part.RemoveModule(module);
            }
        }
        /// <summary>
        /// Makes each JSISteerableCamera in the IVA, inactive ones included, drop its camera
        /// objects and null its cameraObject field. A failure on one camera is reported and the
        /// loop moves on.
        /// </summary>
        void RefreshViews()
        {
            if (owner.internalModel == null) return;
            foreach (var steerableCamera in owner.internalModel.GetComponentsInChildren<InternalModule>(true).Where(delegate (InternalModule module) { return module.GetType().FullName == "JSI.JSISteerableCamera"; }))
            {
                try
                {
                    var field = steerableCamera.GetType().GetField("cameraObject", Flags);
                    var camera = field == null ? null : field.GetValue(steerableCamera);
                    if (camera == null) continue;
                    camera.GetType().GetMethod("CleanupCameraObjects", Flags)?.Invoke(camera, null);
                    field.SetValue(steerableCamera, null);
                }
                catch (Exception exception) { IntegrationState.Report(owner, "Camera refresh", "Initialization failed", exception.GetBaseException().Message); }
            }
        }
        /// <summary>
        /// Retires and disables the component at once because Destroy is deferred to the end of the
        /// frame. Clearing dirty stops a pending LateUpdate from reapplying.
        /// </summary>
        public static void Reset(Part part)
        {
            var state = Current(part);
            if (state != null)
            {
                state.retiring = true;
                state.enabled = false;
                state.dirty = false;
                state.ClearAnchors();
                UnityEngine.Object.Destroy(state);
            }
            foreach (var module in part.Modules.Cast<PartModule>().Where(Owned).ToArray()) part.RemoveModule(module);
        }
        /// <summary>
        /// Throws on any failure; Apply catches it and rolls back the slot.
        /// </summary>
        void Connect(ConfigNode config)
        {
            var slot = config.GetValue("slot");
            var source = config.GetValue("source");
            var provider = config.GetValue("provider");
            if (provider == "rpm" && !RPMProviderBootstrap.Available) throw new NotSupportedException("Compatible RPM camera provider is not installed");
            // The predicate tells CameraPlacement which transforms are this component's own
            // anchors.
            var placement = CameraPlacement.Resolve(owner, config, delegate (Transform transform) { return anchors.Any(delegate (GameObject item) { return item != null && item.transform == transform; }); });
            // Read-only placements keep an existing provider, so no anchor or module is made.
            if (placement.ReadOnly) { IntegrationState.Report(owner, "Camera " + slot, "Connected / flight unverified", placement.ReusedRPM ? "Existing RPM source reused" : "Existing HullCam switching provider retained"); return; }
            var bound = placement.Anchor;
            var position = placement.Position;
            var rotation = placement.Rotation;
            var anchorName = provider == "rpm" ? slot : "UIVA_Anchor_" + slot;
            var anchor = anchors.FirstOrDefault(delegate (GameObject item) { return item != null && item.name == anchorName; });
            if (anchor == null) { anchor = new GameObject(anchorName); anchors.Add(anchor); camerasChanged = true; }
            // Parenting the anchor under itself or its own descendant would form a transform
            // cycle.
            if (bound == anchor.transform || bound.IsChildOf(anchor.transform)) throw new FormatException("Camera binding creates a transform cycle");
            if (anchor.transform.parent != bound) camerasChanged = true;
            // worldPositionStays is false, so the position and rotation below are local to the
            // bound transform.
            anchor.transform.SetParent(bound, false);
            anchor.transform.localPosition = position;
            anchor.transform.localRotation = rotation;
            if (provider == "hullcam")
            {
                InstallHull(new Harmony("local.universalivaeditor"));
                if (hullType == null || !hullPatched) throw new NotSupportedException("Compatible HullCamVDS is not installed");
                var owned = "UIVA_" + slot;
                var matches = owner.Modules.Cast<PartModule>().Where(Hull).Where(delegate (PartModule candidate) { return Field(candidate, "cameraName") as string == owned; }).ToArray();
                if (matches.Length > 1) throw new FormatException("Duplicate owned HullCam provider");
                // The module targets the anchor through cameraTransformName with zero offset and
                // identity axes, so the anchor's pose is the camera's pose.
                var node = new ConfigNode("MODULE");
                node.AddValue("name", "MuMechModuleHullCameraZoom");
                node.AddValue("cameraName", owned);
                node.AddValue("cameraTransformName", anchorName);
                node.AddValue("cameraPosition", "0,0,0");
                node.AddValue("cameraForward", "0,0,1");
                node.AddValue("cameraUp", "0,1,0");
                node.AddValue("cameraFoVMax", 60);
                node.AddValue("cameraFoVMin", 10);
                var module = matches.SingleOrDefault() ?? owner.AddModule(node, false);
                if (module == null) throw new InvalidOperationException("HullCam provider creation failed");
                HullReady prior;
                // Starts the module only if HullStart has not yet seen it; that first call records
                // its vessel.
                if (!started.TryGetValue(module, out prior)) module.OnStart(PartModule.StartState.Flying);
                HullReady ready;
                // The vessel changed since the first start. Removing before adding avoids a double
                // CleanUp subscription.
                if (started.TryGetValue(module, out ready) && ready.Vessel != module.vessel)
                {
                    var callback = (Callback)Delegate.CreateDelegate(typeof(Callback), module, "CleanUp");
                    if (ready.Vessel != null) ready.Vessel.OnJustAboutToBeDestroyed -= callback;
                    if (module.vessel != null) { module.vessel.OnJustAboutToBeDestroyed -= callback; module.vessel.OnJustAboutToBeDestroyed += callback; }
                    ready.Vessel = module.vessel;
                }
                // HullCam's static camera list is looked up through the type hierarchy; adding the
                // module once makes it available for switching.
                var registry = hullType.GetField("sCameras", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as IList;
                if (registry == null) throw new NotSupportedException("HullCam camera registry unavailable");
                if (!registry.Contains(module)) registry.Add(module);
            }
            IntegrationState.Report(owner, "Camera " + slot, "Connected / flight unverified", provider + " source=" + source);
        }
        void ClearAnchors()
        {
            // Destroys at once rather than at frame end, so a later Apply never finds stale
            // anchors by name.
            foreach (var anchor in anchors) if (anchor != null) GameObject.DestroyImmediate(anchor);
            anchors.Clear();
        }
        void Awake() { GameEvents.onVesselWasModified.Add(VesselModified); }
        void Start() { dirty = true; }
        /// <summary>
        /// Ignored while retiring or for other vessels; a match schedules a re-apply on the next
        /// LateUpdate.
        /// </summary>
        void VesselModified(Vessel vessel) { if (!retiring && owner != null && owner.vessel == vessel) { dirty = true; revision++; } }
        void LateUpdate()
        {
            // Clearing dirty before Apply means several modifications in one frame cause a single
            // Apply. Nothing happens when the part has no RuntimeState snapshot.
            if (!dirty) return;
            dirty = false;
            var state = owner == null ? null : owner.GetComponent<RuntimeState>();
            var snapshot = state == null ? null : state.Snapshot;
            if (snapshot != null) Apply(owner, snapshot);
        }
        /// <summary>
        /// Unsubscribes so the static event holds no callback to a destroyed component.
        /// </summary>
        void OnDestroy() { GameEvents.onVesselWasModified.Remove(VesselModified); ClearAnchors(); }
    }
}
