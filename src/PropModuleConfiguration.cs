/*
 * Rebuilds the configuration state of a prop's InternalModules from MODULE config nodes. Restore
 * picks a policy per module type and resolves that module's node by moduleID through Resolve. It
 * then rebuilds a JSILabel, an RPM config-holder field or a callback animator's variable sets. The
 * restored table marks modules already configured, either through NativeLoaded or by an earlier
 * Restore, so each one is handled once.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UniversalIVAEditor
{
    public static class PropModuleConfiguration
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly ConditionalWeakTable<InternalModule, object> restored = new ConditionalWeakTable<InternalModule, object>();
        /// <summary>
        /// Marks a natively loaded module as configured when IntegrationState owns its part, so
        /// Restore leaves it alone.
        /// </summary>
        public static void NativeLoaded(InternalModule __instance)
        { if (IntegrationState.Owns(__instance.internalModel?.part)) restored.GetValue(__instance, _ => new object()); }

        /// <summary>
        /// Placement MODULE nodes come after the asset's, so the positions Resolve indexes for them
        /// follow the asset's modules.
        /// </summary>
        public static ConfigNode Merge(ConfigNode asset, ConfigNode placement)
        {
            ConfigNode result = Configuration.Copy(asset);
            if (placement != null)
                foreach (ConfigNode module in placement.GetNodes("MODULE"))
                    result.AddNode(Configuration.Copy(module));
            return result;
        }

        public static ConfigNode Resolve(ConfigNode definition, int moduleId, string className)
        {
            ConfigNode[] modules = definition.GetNodes("MODULE");
            // moduleID is used as an index into the MODULE nodes in order; an out-of-range id
            // becomes a FormatException that Restore reports.
            if (moduleId < 0 || moduleId >= modules.Length) throw new FormatException("Missing module configuration: " + className + " [" + moduleId.ToString() + "]");
            ConfigNode module = modules[moduleId];
            string rawName = module.GetValue("name");
            string shortName = className.Split('.').Last();
            // The node name may be the full or short class name: JSI.JSILabel accepts JSI.JSILabel
            // or JSILabel.
            if (rawName != className && rawName != shortName)
                throw new FormatException("Module configuration identity changed: " + rawName + " / " + className);
            return Configuration.Copy(module);
        }

        public static string Policy(string fullName, bool hasConfigHolder)
        {
            if (fullName == "FreeIva.HatchConfig") return "loading-only";
            if (fullName == "JSI.JSILabel") return "label";
            if (fullName == "JSI.JSICallbackAnimator") return "callback";
            // Any other JSI module with a moduleConfig field is config-holder; everything else,
            // including non-JSI modules, is preserved as loaded.
            return fullName.StartsWith("JSI.", StringComparison.Ordinal) && hasConfigHolder ? "config-holder" : "preserve";
        }

        public static void Restore(InternalProp prop, ConfigNode definition, InternalProp original = null)
        {
            // Without an explicit original, the first loaded prop with the same propName serves as
            // template.
            if (original == null)
                original = PartLoader.Instance.internalProps.FirstOrDefault(p => p.propName == prop.propName);
            foreach (InternalModule module in prop.internalModules.ToArray())
            {
                if (RPMTextBinding.Failed(module)) { prop.internalModules.Remove(module); continue; }
                if (restored.TryGetValue(module, out _)) continue;
                Type type = module.GetType();
                FieldInfo configField = type.GetField("moduleConfig", Flags);
                string policy = Policy(type.FullName, configField != null);
                if (policy == "loading-only" || policy == "preserve") { Log.Trace("Preserved loaded module: " + type.FullName); continue; }
                try
                {
                    ConfigNode config = Resolve(definition, module.moduleID, type.FullName);
                    InternalModule originalModule = original == null ? null : original.GetComponents<InternalModule>().FirstOrDefault(m => m.GetType() == type && m.moduleID == module.moduleID);
                    if (policy == "label") RPMTextBinding.RestoreLabel(module, originalModule, config);
                    else if (policy == "config-holder")
                    {
                        // A fresh holder is built, allowing a non-public constructor, and gets the
                        // resolved config as its Node before replacing the module's field.
                        object holder = Activator.CreateInstance(configField.FieldType, true);
                        FieldInfo nodeField = configField.FieldType.GetField("Node", Flags);
                        if (nodeField == null) throw new NotSupportedException("RPM configuration holder changed");
                        nodeField.SetValue(holder, config);
                        configField.SetValue(module, holder);
                    }
                    else
                        RestoreCallbacks(module, originalModule, config);
                    // Marked only after success; a failure is reported for the part and the module
                    // disabled instead.
                    restored.Add(module, new object());
                }
                catch (Exception ex)
                {
                    IntegrationState.Report(prop.internalModel?.part, "Prop " + prop.propID + " " + prop.propName + " " + type.Name, "Initialization failed", ex.GetBaseException().Message);
                    RPMTextBinding.Disable(module);
                }
            }
        }
        /// <summary>
        /// Callback animators are rebuilt from the original module's variableSets, which fix the
        /// order and count of sets.
        /// </summary>
        private static void RestoreCallbacks(InternalModule module, InternalModule original, ConfigNode config)
        {
            if (original == null) throw new InvalidOperationException("RPM callback template unavailable");
            FieldInfo setsField = module.GetType().GetField("variableSets", Flags);
            IList templates = (IList)setsField.GetValue(original);
            ConfigNode[] nodes = config.GetNodes("VARIABLESET");
            if (templates.Count != nodes.Length) throw new FormatException("RPM callback template/config count differs");
            IList rebuilt = (IList)Activator.CreateInstance(setsField.FieldType);
            Type setType = setsField.FieldType.GetGenericArguments()[0];
            UnityEngine.Component[] originalSets = original.GetComponents(setType), runtimeSets = module.GetComponents(setType);
            for (int i = 0; i < templates.Count; i++)
            {
                // Each template is found among the original's set components and the runtime
                // component at the same position loads the i-th VARIABLESET, so both must hold
                // them in the same order.
                int index = Array.IndexOf(originalSets, templates[i]);
                if (index < 0 || index >= runtimeSets.Length) throw new FormatException("RPM callback hierarchy differs");
                setType.GetMethod("Load", Flags)
                    .Invoke(runtimeSets[index], new object[] { Configuration.Copy(nodes[i]), module.internalProp });
                rebuilt.Add(runtimeSets[index]);
            }
            // The rebuilt list replaces the module's field only after every set loaded; any
            // exception leaves the field unchanged.
            setsField.SetValue(module, rebuilt);
        }
    }
}
