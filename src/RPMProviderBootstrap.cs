/*
 * Adapts RasterPropMonitor to parts that IntegrationState reports as owned, working entirely
 * through reflection and Harmony patches on RPM types found at runtime. RPMProviderBootstrap
 * locates the RPM computer and its module base type. It patches computer startup, module creation,
 * delegate lookup and vessel-change callbacks, and fills each owned computer's module list itself,
 * filling it again when the vessel changes. RPMTextBinding patches RPM label and text-mesh loading
 * and startup, so cloned label geometry gets its own renderer, filter and material, and a label
 * that cannot be prepared is disabled. Results are published per part through
 * IntegrationState.Report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using System.Runtime.CompilerServices;

namespace UniversalIVAEditor
{
    public static class RPMProviderBootstrap
    {
        /// <summary>
        /// Static is included so the same flags reach x_registeredTypes, which Fill reads with a
        /// null target.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Set once by InstallCore: installed is the computer's module list field, and registered
        /// is the static collection of provider types that Fill enumerates.
        /// </summary>
        private static Type computerType, baseType; private static FieldInfo installed, registered;
        private static Type[] providers; private static bool patched, registeredProviders;
        public static bool Available => patched;
        /// <summary>
        /// Reflection or patching failures are logged rather than thrown, leaving Available false,
        /// so startup continues without the RPM adapter.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            try { InstallCore(harmony); }
            catch (Exception e) { Log.Error("RPM integration API unsupported; adapter preparation unavailable", e); }
        }
        private static void InstallCore(Harmony harmony)
        {
            if (patched) return;
            computerType = AssemblyLoader.loadedAssemblies.Select(a => a.assembly.GetType("JSI.RasterPropMonitorComputer")).FirstOrDefault(t => t != null);
            // No loaded assembly defines the RPM computer, so RPM is treated as absent and nothing
            // is patched.
            if (computerType == null) return;
            baseType = computerType.Assembly.GetType("JSI.IJSIModule");
            installed = computerType.GetField("installedModules", Flags);
            registered = baseType?.GetField("x_registeredTypes", Flags);
            // Both fields are required, because without them owned computers cannot be marked or
            // filled, so no hooks are installed.
            if (installed == null || registered == null) { Log.Info("RPM integration: unsupported API; provider adapter disabled"); return; }
            // Concrete implementations of the module interface in the RPM assembly;
            // RegisterProviders runs their static constructors later.
            providers = computerType.Assembly.GetTypes().Where(t => t != baseType && baseType.IsAssignableFrom(t) && !t.IsAbstract).ToArray();
            harmony.Patch(AccessTools.Method(computerType, "Start"), Hook("BeforeComputerStart"));
            // This prefix replaces module creation only for lists that Mark has recorded.
            harmony.Patch(AccessTools.Method(baseType, "CreateJSIModules"), Hook("CreateProviders"));
            // Every overload of both lookup names is patched: the prefix may supply a HullCam
            // delegate, and the postfix reports what RPM resolved.
            foreach (var m in computerType.GetMethods(Flags).Where(m => m.Name == "GetMethod" || m.Name == "GetInternalMethod"))
                harmony.Patch(m, Hook("BeforeLookup"), Hook("LookupResult"));
            foreach (var m in computerType.GetMethods(Flags).Where(m => m.Name == "onVesselChange" || m.Name == "onVesselWasModified"))
                harmony.Patch(m, null, Hook("VesselChanged"));
            harmony.Patch(AccessTools.Method(computerType, "FindFromProp"), null, Hook("FoundComputer"));
            RPMTextBinding.Install(harmony, computerType.Assembly);
            RuntimeCameras.InstallHull(harmony);
            // Set last, so a patch that throws above leaves the adapter unavailable, and Prepare
            // tries installation again.
            patched = true;
            Log.Info("RPM integration hooks installed: " + computerType.Assembly.GetName().Version);
        }
        private static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(RPMProviderBootstrap), name); }
        private static void RegisterProviders()
        {
            if (registeredProviders) return;
            // A failing static constructor is logged and skipped; the flag is still set
            // afterwards, so failures are not retried.
            foreach (var t in providers) try { RuntimeHelpers.RunClassConstructor(t.TypeHandle); } catch (Exception e) { Log.Error("RPM adapter registration: " + t.FullName, e); }
            registeredProviders = true;
        }
        public static void BeforeComputerStart(PartModule __instance)
        {
            if (HighLogic.LoadedSceneIsEditor) return;
            RegisterProviders();
            if (IntegrationState.Owns(__instance.part)) Mark(__instance);
        }
        private static void Mark(PartModule computer)
        {
            var list = installed.GetValue(computer);
            // The list object itself is the weak key, so CreateProviders recognises it by identity
            // and the mark goes away with the list; a null list stays unmarked.
            if (list != null) ownedLists.GetValue(list, _ => new object());
        }
        private static readonly ConditionalWeakTable<object, object> ownedLists = new ConditionalWeakTable<object, object>();
        /// <summary>
        /// __0 is the module list and __1 the vessel. Unmarked lists go through RPM's own creation,
        /// while marked ones are filled here and the original is skipped. No part is passed, so
        /// this path reports no per-part status.
        /// </summary>
        private static bool CreateProviders(object __0, Vessel __1)
        {
            object owned; if (!ownedLists.TryGetValue(__0, out owned)) return true;
            Fill((IList)__0, __1, null); return false;
        }
        private static void Fill(IList list, Vessel vessel, Part part)
        {
            // With no vessel there is nothing to bind, and the list is left as it is.
            if (vessel == null) return;
            foreach (var type in (IEnumerable)registered.GetValue(null))
            {
                try
                {
                    // The factory uses the type's constructor that takes a Vessel, and the vessel
                    // field is then set on whatever AddMissing returns.
                    var m = ProviderRegistry.AddMissing(list, (Type)type, () => Activator.CreateInstance((Type)type, new object[] { vessel }));
                    baseType.GetField("vessel").SetValue(m, vessel);
                    if (part != null) IntegrationState.Report(part, ((Type)type).Name, "Connected / flight unverified", "RPM provider instance available");
                }
                catch (Exception e) { IntegrationState.Report(part, ((Type)type).Name, "Initialization failed", e.GetBaseException().Message); }
            }
        }
        /// <summary>
        /// Records, per computer, the vessel its list was last filled for; held weakly so destroyed
        /// modules drop out.
        /// </summary>
        private sealed class Ready { public Vessel Vessel; }
        private static readonly ConditionalWeakTable<PartModule, Ready> ready = new ConditionalWeakTable<PartModule, Ready>();
        /// <summary>
        /// Never throws: failures become an Initialization failed status on the computer's part,
        /// and computer may be null.
        /// </summary>
        public static void Ensure(PartModule computer)
        {
            try { EnsureCore(computer); }
            catch (Exception e) { IntegrationState.Report(computer?.part, "RPM provider list", "Initialization failed", e.GetBaseException().Message); }
        }
        private static void EnsureCore(PartModule computer)
        {
            // Does nothing before the hooks exist, for null or unowned computers, or in the
            // editor.
            if (!patched || computer == null || !IntegrationState.Owns(computer.part) || HighLogic.LoadedSceneIsEditor) return;
            var state = ready.GetValue(computer, _ => new Ready());
            // Skips refilling while the vessel is unchanged, and a null vessel never counts as
            // ready. Example: if computer.vessel changes from vessel A to vessel B, the check
            // fails and the list is filled again for B.
            if (state.Vessel == computer.vessel && state.Vessel != null) return;
            // The list is marked before filling, so later CreateJSIModules calls on the same list
            // are also routed to Fill.
            RegisterProviders(); Mark(computer);
            Fill((IList)installed.GetValue(computer), computer.vessel, computer.part);
            // Recorded only after Fill returns, so an exception leaves the computer to be retried
            // on the next call.
            state.Vessel = computer.vessel;
        }
        /// <summary>
        /// __0 is the requested name. The delegate type is the first Type among the call arguments,
        /// defaulting to Func&lt;double&gt;. When HullCamBinding claims the name, its delegate
        /// becomes the result and RPM's lookup is skipped, even if that delegate is null; otherwise
        /// RPM resolves the name itself.
        /// </summary>
        private static bool BeforeLookup(PartModule __instance, string __0, object[] __args, ref Delegate __result)
        {
            Ensure(__instance); if (!IntegrationState.Owns(__instance.part)) return true;
            Type type = __args.OfType<Type>().FirstOrDefault() ?? typeof(Func<double>);
            Delegate fn; string error;
            if (!HullCamBinding.TryBind(__instance.part, __0, type, out fn, out error)) return true;
            __result = fn;
            IntegrationState.Report(__instance.part, "Method " + __0, fn == null ? "Method binding failed" : "Connected / flight unverified", error ?? "HullCam native action/state delegate bound");
            return false;
        }
        private static void VesselChanged(PartModule __instance) { Ensure(__instance); }
        private static void LookupResult(PartModule __instance, string __0, object __result)
        {
            if (!IntegrationState.Owns(__instance.part)) return;
            int split = __0?.IndexOf(':') ?? -1;
            // split > 0 requires a non-empty prefix before the first colon, and a null name gives
            // -1. Example: a name "cam:zoom" is checked as slot "cam", and if that slot exists,
            // nothing is reported here.
            if (split > 0 && HullCamBinding.Slot(__0.Substring(0, split)) != null) return;
            // The status records only whether RPM returned a delegate; nothing is invoked.
            IntegrationState.Report(__instance.part, "Method " + __0, __result == null ? "Method binding failed" : "Connected / flight unverified", __result == null ? "RPM could not resolve requested delegate" : "RPM resolved delegate without invoking action");
        }
        private static void FoundComputer(PartModule __result) { Ensure(__result); }
        /// <summary>
        /// Called per part outside the editor. It installs the hooks on demand with a fresh Harmony
        /// instance and reports RPM as unsupported if that still fails. Otherwise it fills the
        /// part's existing computer, or one added from a node that holds only the module name.
        /// </summary>
        public static void Prepare(Part part)
        {
            if (HighLogic.LoadedSceneIsEditor) return;
            if (!patched) Install(new Harmony("local.universalivaeditor"));
            if (computerType == null || !patched) { IntegrationState.Report(part, "RPM", "Not installed / unsupported", "RPM computer or compatible API missing"); return; }
            var computer = part.Modules.Cast<PartModule>().FirstOrDefault(m => computerType.IsInstanceOfType(m));
            if (computer == null)
            {
                var node = new ConfigNode("MODULE"); node.AddValue("name", "RasterPropMonitorComputer");
                computer = part.AddModule(node, false);
            }
            Ensure(computer);
        }
    }

    /// <summary>
    /// Keeps RPM label text usable on props of owned parts by binding each text mesh to renderer
    /// and filter components on its own object. The weak tables act as sets: restored and
    /// nativeLoaded mark labels whose configuration is in place, and failed marks modules that
    /// Disable has taken out.
    /// </summary>
    public static class RPMTextBinding
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Reflection handles for one text type: its renderer and filter fields, plus the
        /// read/write, non-indexed properties declared directly on that type, which Repair copies
        /// from a template.
        /// </summary>
        private sealed class TextApi
        {
            public FieldInfo Renderer, Filter;
            public PropertyInfo[] Properties;
            public TextApi(Type type)
            {
                Renderer = type.GetField("meshRenderer_", Flags);
                Filter = type.GetField("meshFilter_", Flags);
                Properties = type.GetProperties(Flags).Where(p => p.DeclaringType == type && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).ToArray();
            }
        }
        private static readonly Dictionary<Type, TextApi> apis = new Dictionary<Type, TextApi>();
        private static readonly ConditionalWeakTable<InternalModule, object> restored = new ConditionalWeakTable<InternalModule, object>();
        private static readonly ConditionalWeakTable<InternalModule, object> nativeLoaded = new ConditionalWeakTable<InternalModule, object>();
        private static readonly ConditionalWeakTable<InternalModule, object> failed = new ConditionalWeakTable<InternalModule, object>();
        public static bool Failed(InternalModule module) { object ignored; return failed.TryGetValue(module, out ignored); }
        public static bool IsLabel(Type type) { return type.FullName == "JSI.JSILabel"; }
        public static void Install(Harmony harmony, Assembly rpm)
        {
            // Without both RPM types, no text hooks are installed.
            var label = rpm.GetType("JSI.JSILabel"); var text = rpm.GetType("JSI.JSITextMesh"); if (label == null || text == null) return;
            harmony.Patch(AccessTools.Method(label, "Start"), new HarmonyMethod(typeof(RPMTextBinding), "BeforeStart"));
            harmony.Patch(AccessTools.Method(text, "Awake"), null, new HarmonyMethod(typeof(RPMTextBinding), "TextAwake"));
            harmony.Patch(AccessTools.Method(label, "OnLoad"), null, new HarmonyMethod(typeof(RPMTextBinding), "AfterLoad"));
            // Each RPM InternalModule type that declares its own OnLoad also gets
            // PropModuleConfiguration.NativeLoaded as a postfix.
            foreach (var type in rpm.GetTypes().Where(t => typeof(InternalModule).IsAssignableFrom(t) && t.GetMethod("OnLoad", Flags)?.DeclaringType == t))
                harmony.Patch(type.GetMethod("OnLoad", Flags), null, new HarmonyMethod(typeof(PropModuleConfiguration), "NativeLoaded"));
        }
        private static void TextAwake(MonoBehaviour __instance)
        {
            var prop = __instance.GetComponentInParent<InternalProp>();
            // The owning prop is found up the hierarchy, and text outside an owned part is left to
            // RPM.
            if (!IntegrationState.Owns(prop?.internalModel?.part)) return;
            try { Repair(__instance, null); }
            catch (Exception e) { IntegrationState.Report(prop.part, "Prop " + prop.propID + " text", "Initialization failed", e.GetBaseException().Message); __instance.enabled = false; }
        }
        private static void AfterLoad(InternalModule __instance)
        {
            if (!IntegrationState.Owns(__instance.internalModel?.part)) return;
            var field = __instance.GetType().GetField("textObj", Flags);
            var text = field?.GetValue(__instance) as MonoBehaviour;
            try
            {
                if (text == null) throw new InvalidOperationException("New RPM label has no text object");
                // The label is marked as natively loaded only after its text repaired, which lets
                // RestoreLabel skip rebuilding its configuration.
                Repair(text, null); nativeLoaded.GetValue(__instance, _ => new object());
            }
            catch (Exception e) { IntegrationState.Report(__instance.part, "Prop " + __instance.internalProp.propID + " label", "Initialization failed", e.GetBaseException().Message); Disable(__instance); }
        }
        private static TextApi Api(Type type) { TextApi value; if (!apis.TryGetValue(type, out value)) apis[type] = value = new TextApi(type); return value; }
        public static void Repair(MonoBehaviour text, MonoBehaviour original)
        {
            TextApi api = Api(text.GetType());
            // Both fields are needed to hold the geometry components, so the method throws and
            // leaves the caller to report or disable.
            if (api.Renderer == null || api.Filter == null) throw new NotSupportedException("Unsupported RPM text geometry API");
            var renderer = text.GetComponent<MeshRenderer>() ?? text.gameObject.AddComponent<MeshRenderer>();
            var filter = text.GetComponent<MeshFilter>() ?? text.gameObject.AddComponent<MeshFilter>();
            // Existing components are reused and missing ones added, then both are written into
            // the text's own fields.
            api.Renderer.SetValue(text, renderer); api.Filter.SetValue(text, filter);
            if (original != null)
            {
                // With a template, every cached property is copied from it onto the text.
                foreach (var p in api.Properties) p.SetValue(text, p.GetValue(original, null), null);
                var originalRenderer = original.GetComponent<MeshRenderer>();
                if (originalRenderer != null && originalRenderer.sharedMaterial != null)
                {
                    var resources = text.GetComponent<RPMTextResources>() ?? text.gameObject.AddComponent<RPMTextResources>();
                    // The template's material is cloned rather than shared, and RPMTextResources
                    // owns the clone, so it is destroyed on replacement or with the object.
                    resources.Own(new Material(originalRenderer.sharedMaterial));
                    renderer.sharedMaterial = resources.Material;
                }
            }
            // There is still no material, because there was no template or its renderer had none,
            // so RPM's label shader is loaded through JUtil by reflection.
            if (renderer.sharedMaterial == null)
            {
                var shader = text.GetType().Assembly.GetType("JSI.JUtil")?.GetMethod("LoadInternalShader", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(null, new object[] { "RPM/JSILabel" }) as Shader;
                if (shader == null) throw new InvalidOperationException("RPM text shader unavailable");
                var resources = text.GetComponent<RPMTextResources>() ?? text.gameObject.AddComponent<RPMTextResources>();
                resources.Own(new Material(shader));
                renderer.sharedMaterial = resources.Material;
            }
        }
        /// <summary>
        /// Rebuilds a cloned label from the label it was copied from. Its text object is found at
        /// the same transform path inside the clone's prop and repaired with the template's
        /// properties and material. New moduleConfig and batchInfo objects are then built from
        /// copies of node.
        /// </summary>
        public static void RestoreLabel(InternalModule label, InternalModule original, ConfigNode node)
        {
            object ignored; if (restored.TryGetValue(label, out ignored)) return;
            // Labels that went through RPM's own OnLoad already have their configuration, so they
            // are only marked.
            if (nativeLoaded.TryGetValue(label, out ignored)) { restored.Add(label, new object()); return; }
            if (original == null) throw new InvalidOperationException("RPM label template unavailable");
            var type = label.GetType();
            var templateField = type.GetField("textObj", Flags);
            var template = templateField?.GetValue(original) as MonoBehaviour;
            if (template == null) throw new InvalidOperationException("RPM loaded label has no text template");
            var path = LayoutEngine.Path(original.internalProp.transform, template.transform);
            // Replaying the template's path under the clone's prop yields the clone's own
            // component rather than the template's.
            var text = LayoutEngine.At(label.internalProp.transform, path).GetComponent(template.GetType()) as MonoBehaviour;
            if (text == null) throw new InvalidOperationException("RPM cloned label geometry unavailable");
            Repair(text, template);
            var configField = type.GetField("moduleConfig", Flags);
            // Non-public constructors are allowed, and moduleConfig and batchInfo each receive a
            // separate copy of node.
            var config = Activator.CreateInstance(configField.FieldType, true);
            configField.FieldType.GetField("Node").SetValue(config, Configuration.Copy(node)); configField.SetValue(label, config);
            var batchField = type.GetField("batchInfo", Flags);
            var batch = Activator.CreateInstance(batchField.FieldType, true);
            batchField.FieldType.GetMethod("OnLoad", Flags).Invoke(batch, new object[] { Configuration.Copy(node) });
            // restored is added last, so an exception anywhere above leaves the label unmarked for
            // a later attempt.
            batchField.SetValue(label, batch); templateField.SetValue(label, text); restored.Add(label, new object());
        }
        /// <summary>
        /// Prefix on the label's Start, where returning false skips RPM's Start. Labels on deleted
        /// props, or ones that cannot be prepared, are disabled. Otherwise the geometry is repaired
        /// and the part's computer ensured before Start runs.
        /// </summary>
        private static bool BeforeStart(InternalModule __instance)
        {
            if (!IntegrationState.Owns(__instance.internalModel?.part)) return true;
            var deleted = __instance.internalModel.GetComponent<DeletedPropVisibility>();
            if (deleted != null && deleted.Contains(__instance.internalProp.transform)) { Disable(__instance); return false; }
            Part part = __instance.part;
            string label = "Prop " + __instance.internalProp.propID + " " + __instance.internalProp.propName + " JSILabel";
            try
            {
                var field = __instance.GetType().GetField("textObj", Flags);
                var text = field?.GetValue(__instance) as MonoBehaviour;
                // The text must sit under this prop's own transform; one elsewhere, such as on the
                // shared prefab, is rejected before Repair could change it.
                if (text == null || !text.transform.IsChildOf(__instance.internalProp.transform)) throw new InvalidOperationException("Label text is missing or belongs to shared prefab");
                Repair(text, null);
                // The lookup may find no computer, in which case Ensure does nothing.
                RPMProviderBootstrap.Ensure(part.Modules.Cast<PartModule>().FirstOrDefault(m => m.GetType().FullName == "JSI.RasterPropMonitorComputer"));
                IntegrationState.Report(part, label, "Connected / flight unverified", "Text geometry ready before callback registration");
                return true;
            }
            catch (Exception e) { IntegrationState.Report(part, label, "Initialization failed", e.GetBaseException().Message); Disable(__instance); return false; }
        }
        /// <summary>
        /// Marks the module failed and runs its OnDestroy by reflection, with errors only traced.
        /// It clears the delegate, computer reference and variable sets where those fields exist,
        /// removes the module from its prop's list and disables it.
        /// </summary>
        public static void Disable(InternalModule module)
        {
            failed.GetValue(module, _ => new object());
            try { module.GetType().GetMethod("OnDestroy", Flags)?.Invoke(module, null); } catch (Exception e) { Log.Trace("Label cleanup: " + e.GetBaseException().Message); }
            module.GetType().GetField("del", Flags)?.SetValue(module, null);
            module.GetType().GetField("rpmComp", Flags)?.SetValue(module, null);
            (module.GetType().GetField("variableSets", Flags)?.GetValue(module) as IList)?.Clear();
            module.internalProp?.internalModules.Remove(module);
            module.enabled = false;
        }
    }
    /// <summary>
    /// Holds at most one material for a text object and destroys it when replaced or when this
    /// component is destroyed.
    /// </summary>
    public sealed class RPMTextResources : MonoBehaviour
    {
        public Material Material { get; private set; }
        public void Own(Material material) { if (Material != null) Destroy(Material); Material = material; }
        private void OnDestroy() { if (Material != null) Destroy(Material); }
    }
}
