/*
 * Hooks a loaded AvionicsSystems assembly with Harmony so that MAS flight computers and props on
 * parts this editor owns start under its control, report their outcome and release their
 * resources. Install finds the assembly and patches the start, destroy, config lookup, complaint
 * and snapshot methods. The prefixes defer or skip native start-up by handing the work to a
 * MASRuntime component. The finalizers record the result in per-module run records and swallow the
 * native exception. Thread-static context, saved and restored through Scope, ties warnings and
 * computer lookups raised inside native calls to the right part and prop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UniversalIVAEditor {
    public static class MASBootstrap {
        public static bool Available { get; private set; }
        /// <summary>
        /// Status stays "MAS not installed" when Install finds no assembly, and carries the base
        /// exception message when binding or patching fails.
        /// </summary>
        public static string Status { get; private set; } = "MAS not installed";
        /// <summary>
        /// A lazily built cache, where null means not built yet. ClearProfiles forces a rebuild on
        /// the next Profiles call.
        /// </summary>
        private static List<MASConfiguration.Candidate> profiles;

        public static void ClearProfiles() {
            profiles = null;
        }

        /// <summary>
        /// Per-computer record. Owned is set only by RegisterOwned, which also stores the private
        /// config copy that PartConfiguration hands back.
        /// </summary>
        internal sealed class ComputerRun : MASStartGate {
            public bool Owned;
            public bool Destroyed;
            public ConfigNode Config;
        }
        /// <summary>
        /// Per-prop record. Cleaned stops the native destroy from running twice. Computer is what
        /// FindComputer returns for the prop's part while the prop is being destroyed.
        /// </summary>
        internal sealed class PropRun : MASStartGate {
            public bool Warning;
            public bool Cleaned;
            public PartModule Computer;
        }
        /// <summary>
        /// Holds the thread-static context taken by Enter and put back by Leave, so nested patched
        /// calls restore the outer caller's context. Resources carries the screen objects captured
        /// before a prop's native destroy.
        /// </summary>
        internal sealed class Scope {
            public Part Part, DestroyPart;
            public string Key;
            public PartModule Computer;
            public UnityEngine.Object[] Resources;
        }

        /// <summary>
        /// These are weak tables: an entry goes away with its module, so a record never keeps a
        /// destroyed module alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PartModule, ComputerRun> computers = new
            System.Runtime.CompilerServices.ConditionalWeakTable<PartModule, ComputerRun>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<InternalModule, PropRun> props = new
            System.Runtime.CompilerServices.ConditionalWeakTable<InternalModule, PropRun>();
        internal static MASApi Api;
        /// <summary>
        /// Per-thread context read by Complaint and FindComputer. It is meaningful only between
        /// Enter and Leave.
        /// </summary>
        [ThreadStatic] private static Part activePart;
        [ThreadStatic] private static string activeKey;
        [ThreadStatic] private static PartModule destroyComputer;
        [ThreadStatic] private static Part destroyPart;
        private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static;
        /// <summary>
        /// Harmony resolves the name against this class's methods, so every string passed here must
        /// match a method below, private ones included.
        /// </summary>
        private static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(MASBootstrap), name); }

        public static void Install() {
            // Takes the first loaded assembly that defines the MAS flight computer type. Without
            // one, Install returns and Available stays false.
            var assembly = AssemblyLoader.loadedAssemblies.Select(a => a.assembly).FirstOrDefault(a => a.GetType("AvionicsSystems.MASFlightComputer") != null);
            if (assembly == null) return;
            var harmony = new Harmony("local.universalivaeditor.mas");
            // Any bind or patch failure lands in the catch and leaves Available false. Patches
            // applied before the failure stay in place.
            try {
                Api = MASApi.Bind(assembly);
                var complaint = MASApi.Declared(assembly.GetType("AvionicsSystems.Utility", true), "ComplainLoudly");
                harmony.Patch(Api.PartConfig, prefix: Hook("PartConfiguration"));
                harmony.Patch(Api.Instance, prefix: Hook("FindComputer"));
                harmony.Patch(Api.ComputerStart, prefix: Hook("ComputerStarting"), finalizer: Hook("ComputerFinished"));
                harmony.Patch(Api.ComputerDestroy, prefix: Hook("ComputerDestroying"), finalizer: Hook("ComputerDestroyed"));
                // Every prop start and destroy method gets the same prefix and finalizer pair.
                // Harmony's __state carries the Scope from the prefix to the finalizer.
                foreach (var method in Api.PropStarts.Values)
                    harmony.Patch(method, prefix: Hook("PropStarting"), finalizer: Hook("PropFinished"));
                foreach (var method in Api.PropDestroys.Values)
                    harmony.Patch(method, prefix: Hook("PropDestroying"), finalizer: Hook("PropDestroyed"));
                harmony.Patch(complaint, prefix: Hook("Complaint"));
                // Covers both snapshot paths: constructors whose first parameter is a Part, and
                // Save writing into a ConfigNode.
                harmony.Patch(MASApi.Declared(typeof(ProtoPartSnapshot), "Save"), postfix: Hook("StripSaved"));
                foreach (var ctor in typeof(ProtoPartSnapshot).GetConstructors().Where(c => c.GetParameters().Length != 0 && c.GetParameters()[0].ParameterType == typeof(Part)))
                    harmony.Patch(ctor, postfix: Hook("StripSnapshot"));
                Available = true;
                Status = "MAS adapter connected: "+assembly.GetName().Version+" / flight operation unverified";
                Log.Info(Status);
            } catch (Exception e) { Available = false; Status = "MAS adapter unavailable: "+e.GetBaseException().Message; Log.Error(Status, e); }
        }

        /// <summary>
        /// Walks the whole node tree depth-first, yielding each INTERNAL name value and each DATA
        /// internalName value. Duplicates are removed by the caller.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> IvaReferences(ConfigNode node) {
            if (node.name == "INTERNAL" && node.HasValue("name")) yield return node.GetValue("name");
            if (node.name == "DATA" && node.HasValue("internalName")) yield return node.GetValue("internalName");
            foreach (var child in node.nodes)
                foreach (var value in IvaReferences(child)) yield return value;
        }

        /// <summary>
        /// If LoadedPartsList is null on the first call, an empty list is cached and stays until
        /// ClearProfiles runs. Only the last MASFlightComputer MODULE of each part is used,
        /// sanitized and paired with the IVA names the part references.
        /// </summary>
        private static IEnumerable<MASConfiguration.Candidate> Profiles() {
            if (profiles != null) return profiles;
            profiles = new List<MASConfiguration.Candidate>();
            if (PartLoader.LoadedPartsList != null) foreach (var info in PartLoader.LoadedPartsList) {
                var partConfig = info.partConfig; if (partConfig == null) continue;
                var module = partConfig.GetNodes("MODULE").LastOrDefault(n => n.GetValue("name") == "MASFlightComputer"); if (module == null) continue;
                profiles.Add(new MASConfiguration.Candidate { Part = info.name,
                    Internals = IvaReferences(partConfig).Distinct(StringComparer.Ordinal).ToArray(),
                    Module = MASConfiguration.Sanitize(module) });
            }
            return profiles;
        }

        internal static ConfigNode Profile(ConfigNode snapshot, Part part) {
            // The part's own last computer module is offered as the source. A null part or a
            // missing prefab config gives a null source and a null name, which leaves the choice
            // to MASConfiguration.Select among Profiles.
            var source = part?.partInfo?.partConfig?.GetNodes("MODULE").LastOrDefault(n => n.GetValue("name") == "MASFlightComputer");
            return MASConfiguration.Select(snapshot, source, part?.partInfo?.name, Profiles());
        }

        public static ConfigNode ForSave(ConfigNode snapshot, Catalog catalog, Part target = null) {
            // Works on a copy, so the caller's snapshot is never altered. When MAS is not needed,
            // the copy is returned unchanged.
            var copy = Configuration.Copy(snapshot); if (!MASConfiguration.Needs(copy, catalog)) return copy;
            // Without an explicit target, a snapshot whose part value is X uses the prefab of the
            // loaded part named X, or null if there is none.
            if (target == null) target = PartLoader.LoadedPartsList?.FirstOrDefault(p => p.name == copy.GetValue("part"))?.partPrefab;
            var profile = Profile(copy, target); Log.Trace("MAS automatic profile part="+copy.GetValue("part")+" source="+profile.GetValue("source")+" donor="+profile.GetValue("sourcePart"));
            return MASConfiguration.Attach(copy, profile);
        }

        public static void Prepare(Part part, InternalModel model, ConfigNode snapshot, Catalog catalog) {
            // Does nothing outside flight. A snapshot that no longer needs MAS stops any existing
            // runtime. When MAS is needed but unavailable, the failure is reported rather than
            // thrown.
            if (!HighLogic.LoadedSceneIsFlight) return;
            try {
                var runtime = part.GetComponent<MASRuntime>();
                if (!MASConfiguration.Needs(snapshot, catalog)) { runtime?.Stop(); return; }
                if (!Available) { IntegrationState.Report(part, "MAS", "Not installed / incompatible API", Status); return; }
                if (runtime == null) runtime = part.gameObject.AddComponent<MASRuntime>();
                runtime.Configure(part, model, Profile(snapshot, part));
            } catch (Exception e) { IntegrationState.Report(part, "MAS", "Initialization failed", e.GetBaseException().Message); Log.Error("MAS preparation failed", e); }
        }

        public static void Reset(Part part) { if (part != null) part.GetComponent<MASRuntime>()?.Stop(); }

        /// <summary>
        /// Uses TryGetValue, so checking never creates a record, unlike Run.
        /// </summary>
        internal static bool Owned(PartModule computer) { return computer != null && computers.TryGetValue(computer, out var run) && run.Owned; }
        /// <summary>
        /// Creates an empty record on first use.
        /// </summary>
        internal static ComputerRun Run(PartModule computer) { return computers.GetValue(computer, _ => new ComputerRun()); }
        internal static PropRun Run(InternalModule prop) { return props.GetValue(prop, _ => new PropRun()); }
        /// <summary>
        /// Matching by the bound computer type with IsInstanceOfType also includes subclasses.
        /// </summary>
        internal static PartModule[] Find(Part part) { return part.Modules.Cast<PartModule>().Where(m => Api.Computer.IsInstanceOfType(m)).ToArray(); }
        internal static void RegisterOwned(PartModule computer, ConfigNode config) {
            var run = Run(computer); run.Owned = true; run.Config = Configuration.Copy(config);
        }

        /// <summary>
        /// Prefix on the part-config lookup. For "MASFlightComputer" with a third argument of 0 on
        /// a part holding an owned computer, it returns a fresh copy of the last owned computer's
        /// registered config and skips the original, so callers cannot alter the stored copy. Every
        /// other request runs natively.
        /// </summary>
        private static bool PartConfiguration(Part __0, string __1, int __2, ref ConfigNode __result) {
            if (__1 != "MASFlightComputer" || __2 != 0 || __0 == null) return true;
            var computer = __0.Modules.Cast<PartModule>().LastOrDefault(Owned);
            if (computer == null) return true;
            __result = Configuration.Copy(Run(computer).Config); return false;
        }
        private static bool FindComputer(Part __0, ref object __result) {
            // Answers only during a prop destroy on that same part, as set up by PropDestroying.
            // Everywhere else the native lookup runs.
            if (destroyPart == null || destroyPart != __0) return true;
            // Unity's overloaded null comparison makes a destroyed computer come back as plain
            // null.
            __result = destroyComputer != null ? destroyComputer : null;
            return false;
        }
        /// <summary>
        /// Saves the full context, destroy fields included, but replaces only the active part and
        /// key. PropDestroying sets the destroy fields itself afterwards.
        /// </summary>
        private static Scope Enter(Part part, string key) {
            var scope = new Scope { Part = activePart, Key = activeKey, Computer = destroyComputer,
                DestroyPart = destroyPart };
            activePart = part; activeKey = key; return scope;
        }
        private static void Leave(Scope scope) {
            if (scope == null) return;
            activePart = scope.Part; activeKey = scope.Key;
            destroyComputer = scope.Computer; destroyPart = scope.DestroyPart;
        }

        /// <summary>
        /// Modules that are not owned, on parts IntegrationState does not own, start natively.
        /// While the gate is invoking, the native start runs inside a scope. Once the start is
        /// attempted, has failed or is already ready, it is skipped. Otherwise the start is
        /// deferred by waking the part's MASRuntime, and runs natively only when there is no
        /// runtime.
        /// </summary>
        private static bool ComputerStarting(PartModule __instance, out Scope __state) {
            __state = null; if (!Owned(__instance) && !IntegrationState.Owns(__instance.part)) return true;
            var run = Run(__instance);
            if (run.Invoking) { __state = Enter(__instance.part, "MAS computer"); return true; }
            if (run.Attempted || run.Failed || Api.Ready(__instance)) return false;
            var runtime = __instance.part.GetComponent<MASRuntime>(); if (runtime == null) return true;
            runtime.Wake();
            return false;
        }
        /// <summary>
        /// Finalizer. Without a scope, the native exception passes through unchanged. Otherwise the
        /// gate is completed, and a computer that threw or is still not ready is marked failed and
        /// reported. The context is then restored and the exception is swallowed by returning null.
        /// </summary>
        private static Exception ComputerFinished(PartModule __instance, Scope __state, Exception __exception) {
            if (__state == null) return __exception;
            var run = Run(__instance); run.Complete(__exception == null);
            run.Failed |= __exception != null || !Api.Ready(__instance);
            if (run.Failed) IntegrationState.Report(__instance.part, "MAS computer", "Initialization failed",
                __exception != null ? __exception.GetBaseException().Message : "Native computer did not complete Lua/proxy initialization");
            Leave(__state); return null;
        }
        /// <summary>
        /// Mirrors ComputerStarting for props owned through IntegrationState or managed by the
        /// runtime, but in the editor their start is always skipped. Props hidden by
        /// DeletedPropVisibility never start. Without an available adapter or a runtime, the prop
        /// is failed and reported instead of queued.
        /// </summary>
        private static bool PropStarting(InternalModule __instance, out Scope __state) {
            __state = null; var part = __instance.internalProp?.part;
            var runtime = part == null ? null : part.GetComponent<MASRuntime>();
            if (!(IntegrationState.Owns(part) || (runtime != null && runtime.Manages(__instance)))) return true;
            if (HighLogic.LoadedSceneIsEditor) return false;
            var run = Run(__instance);
            if (run.Invoking) { __state = Enter(part, Key(__instance)); return true; }
            if (run.Attempted || run.Failed || part.internalModel?.GetComponent<DeletedPropVisibility>()?.Contains(__instance.transform) == true) return false;
            if (!Available || runtime == null) { run.Failed = true;
                IntegrationState.Report(part, Key(__instance), "Initialization unavailable", Status); return false; }
            runtime.Queue(__instance); return false;
        }
        /// <summary>
        /// A null internalProp leaves the id and name blank, so the key is never null.
        /// </summary>
        internal static string Key(InternalModule module) { return "MAS Prop " + module.internalProp?.propID + " " + module.internalProp?.propName + " " + module.GetType().Name; }
        private static Exception PropFinished(InternalModule __instance, Scope __state, Exception __exception) {
            if (__state == null) return __exception;
            var run = Run(__instance); run.Complete(__exception == null);
            // A missing or non-bool initialized field counts as initialized, so only an explicit
            // false fails the prop. A recorded Warning also fails it even when nothing was thrown.
            var initialized = __instance.GetType().GetField("initialized", Flags);
            var alreadyInitialized = initialized == null || !(initialized.GetValue(__instance) is bool value) || value;
            run.Failed |= __exception != null || (!alreadyInitialized) || run.Warning;
            var part = __instance.internalProp?.part; var key = Key(__instance);
            // Do not mark MAS green merely because the patched methods returned without an exception.
            IntegrationState.Report(part, key,
                run.Failed ? "Prop initialization failed" : "Connected / actual operation unverified",
                __exception != null ? __exception.GetBaseException().Message : (run.Failed ? "Check MAS configuration warnings in KSP.log" : "Native MAS initialization completed"));
            Leave(__state); return null;
        }

        /// <summary>
        /// Prefix on ComplainLoudly. Inside a scope, the message becomes a warning report for the
        /// active part and key and the native complaint is suppressed. Outside any scope, it runs
        /// normally.
        /// </summary>
        private static bool Complaint(string __0) {
            if (activePart == null) return true;
            IntegrationState.Report(activePart, activeKey ?? "MAS", "Initialization warning", __0);
            activePart.GetComponent<MASRuntime>()?.Warning(activeKey);
            return false;
        }
        private static bool PropDestroying(InternalModule __instance, out Scope __state) {
            // Only props that already have a record are handled here. A prop already cleaned skips
            // its native destroy.
            __state = null; if (!props.TryGetValue(__instance, out var run)) return true;
            if (run.Cleaned) return false;
            __state = Enter(__instance.internalProp?.part, Key(__instance));
            // Lets FindComputer return this prop's recorded computer for its part while the native
            // destroy runs.
            destroyComputer = run.Computer; destroyPart = __instance.internalProp?.part;
            // Screen objects are captured before the original runs, so they can still be destroyed
            // afterwards even if the original clears the fields.
            __state.Resources = new[] { "screenSpace", "screen" }
                .Select(n => __instance.GetType().GetField(n, Flags)?.GetValue(__instance) as UnityEngine.Object)
                .Where(o => o != null).ToArray();
            var initialized = __instance.GetType().GetField("initialized", Flags);
            // A failed prop is set to initialized only when it has a recorded computer, a bool
            // initialized field and a non-null variableRegistrar.
            if (run.Failed && initialized?.FieldType == typeof(bool) &&
                run.Computer != null && __instance.GetType().GetField("variableRegistrar", Flags)?.GetValue(__instance) != null)
                initialized.SetValue(__instance, true);
            return true;
        }
        /// <summary>
        /// Finalizer: marks the prop cleaned and releases the registrar when the destroy threw. It
        /// then resets the bool initialized and currentState flags, destroys the captured and
        /// remaining screen objects, and reports a thrown exception as a warning. The finally
        /// restores the context even if this cleanup throws.
        /// </summary>
        private static Exception PropDestroyed(InternalModule __instance, Scope __state, Exception __exception) {
            if (__state == null) return __exception;
            try {
                Run(__instance).Cleaned = true;
                if (__exception != null) ReleaseField(__instance, "variableRegistrar");
                var initialized = __instance.GetType().GetField("initialized", Flags);
                if (initialized?.FieldType == typeof(bool)) initialized.SetValue(__instance, false);
                var currentState = __instance.GetType().GetField("currentState", Flags);
                if (currentState?.FieldType == typeof(bool)) currentState.SetValue(__instance, false);
                foreach (var resource in __state.Resources ?? new UnityEngine.Object[0]) DestroyResource(resource);
                DestroyField(__instance, "screenSpace"); DestroyField(__instance, "screen");
                if (__exception != null) IntegrationState.Report(__instance.internalProp?.part, Key(__instance), "Cleanup warning", __exception.GetBaseException().Message);
            } finally { Leave(__state); } return null;
        }
        private static void ComputerDestroying(PartModule __instance) {
            // For an owned computer whose start was attempted but left Initialized false, the
            // non-public setter forces it to true before the native destroy runs.
            if (!Owned(__instance)) return; var run = Run(__instance); run.Destroyed = true;
            if (run.Attempted && !(bool)Api.Initialized.GetValue(__instance, null))
                Api.Initialized.GetSetMethod(true).Invoke(__instance, new object[] { true });
        }
        /// <summary>
        /// Owned computers have both audio objects destroyed, and any destroy exception is logged
        /// and swallowed. For other computers the exception passes through.
        /// </summary>
        private static Exception ComputerDestroyed(PartModule __instance, Exception __exception) {
            if (!Owned(__instance)) return __exception;
            DestroyField(__instance, "audioObject"); DestroyField(__instance, "morseAudioObject");
            if (__exception != null) Log.Error("MAS owned computer cleanup", __exception);
            return null;
        }
        /// <summary>
        /// Calls a parameterless ReleaseResources on the field's value when both exist. Failures
        /// are only traced.
        /// </summary>
        private static void ReleaseField(object instance, string name) {
            try { object resource = instance.GetType().GetField(name, Flags)?.GetValue(instance);
                resource?.GetType().GetMethod("ReleaseResources", Flags, null, Type.EmptyTypes, null)?.Invoke(resource, null);
            } catch (Exception e) { Log.Trace("MAS cleanup: " + e.GetBaseException().Message); }
        }
        /// <summary>
        /// Unity's null check also treats destroyed objects as null, so those are left alone.
        /// Otherwise the object is destroyed and the field cleared.
        /// </summary>
        private static void DestroyField(object instance, string name) {
            var field = instance.GetType().GetField(name, Flags);
            var value = field?.GetValue(instance) as UnityEngine.Object;
            if (value == null) return;
            DestroyResource(value); field.SetValue(instance, null);
        }
        private static void DestroyResource(UnityEngine.Object value) {
            if (value == null) return;
            // Release frees the texture's GPU buffer at once, while Unity defers Destroy until the
            // end of the frame.
            if (value is RenderTexture texture) texture.Release();
            UnityEngine.Object.Destroy(value);
        }
        private static void StripSnapshot(ProtoPartSnapshot __instance) {
            // Owned computers are removed from the snapshot's module list, so they are not
            // persisted.
            __instance.modules?.RemoveAll(m => Owned(m.moduleRef));
        }
        private static void StripSaved(ProtoPartSnapshot __instance, ConfigNode __0) {
            // The indices refer to the nodes array captured before any removal, and nodes are
            // removed by reference, so earlier removals never shift later ones.
            if (__instance.modules == null) return; var nodes = __0.GetNodes("MODULE");
            // The owned flags line up with the snapshot modules by position. They go to
            // TransientIndices together with the module names and saved node names, and it picks
            // the nodes to drop.
            var owned = __instance.modules.Select(m => Owned(m.moduleRef)).ToArray();
            foreach (var index in IntegrationPersistence.TransientIndices(nodes.Select(n => n.GetValue("name")).ToArray(), __instance.modules.Select(m => m.moduleName).ToArray(), owned))
                __0.RemoveNode(nodes[index]);
        }
    }
}
