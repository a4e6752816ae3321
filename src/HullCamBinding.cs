/*
 * Binds requests of the form provider:operation to a HullcamVDS camera module through reflection,
 * producing state getters or action delegates. Slot decides whether a provider name is handled and
 * which slot it names. TryBind then picks exactly one enabled hullcam binding from the part's
 * INTEGRATION snapshot and resolves its module through Target. The returned delegates resolve the
 * module again on each call, and they report failures through IntegrationState instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Reflection;

namespace UniversalIVAEditor {
    public static class HullCamBinding {
        /// <summary>
        /// Returns "" for the generic names, meaning any single binding, and the suffix for
        /// UIVAHullCam_&lt;slot&gt;, so UIVAHullCam_nose gives nose. It returns null for any other
        /// name or an empty suffix.
        /// </summary>
        public static string Slot(string provider) {
            if (provider == "UIVAHullCam" || provider == "HullCamVDS" || provider == "HullcamVDS" ||
               provider == "MuMechModuleHullCameraZoom" || provider == "MuMechModuleHullCamera") return "";
            if (!provider.StartsWith("UIVAHullCam_", StringComparison.Ordinal) || provider.Length <= "UIVAHullCam_".Length) return null;
            return provider.Substring("UIVAHullCam_".Length);
        }

        /// <summary>
        /// Caches the module found for one binding. Get reuses it only while it is not destroyed,
        /// the owner and the module's part are still on the vessel recorded at lookup, and the
        /// RuntimeCameras revision is unchanged.
        /// </summary>
        sealed class Target {
            readonly Part owner; readonly ConfigNode binding;
            Vessel vessel; PartModule module; int revision = -1;
            public Target(Part owner, ConfigNode binding) { this.owner = owner; this.binding = binding; }
            public PartModule Get() {
                int live = RuntimeCameras.Revision(owner);
                if (module != null && vessel == owner.vessel && revision == live && module.part.vessel == owner.vessel) return module;
                // A local binding looks for a camera named UIVA_ plus its slot on the owner part
                // only. Any other binding searches its camera name across the vessel, or only the
                // owner when it has no vessel.
                string name = binding.GetValue("source") == "local" ? "UIVA_" + binding.GetValue("slot") : binding.GetValue("camera");
                var parts = binding.GetValue("source") == "local" ? new[] { owner } : owner.vessel?.parts.ToArray() ?? new[] { owner };
                // Modules are matched by full type name and by their cameraName field through
                // reflection, so no HullcamVDS type is referenced at compile time.
                var matches = parts.SelectMany(p => p.Modules.Cast<PartModule>())
                    .Where(m => m.GetType().FullName == "HullcamVDS.MuMechModuleHullCameraZoom" || m.GetType().FullName == "HullcamVDS.MuMechModuleHullCamera")
                    .Where(m => m.GetType().GetField("cameraName")?.GetValue(m) as string == name).ToArray();
                // Zero or several matches throw without updating the cache, so the next Get
                // searches again.
                if (matches.Length != 1) throw new FormatException("HullCam switching source missing or ambiguous: " + name);
                module = matches[0]; vessel = owner.vessel; revision = live;
                return module;
            }
        }
        /// <summary>
        /// Returns false only when the request is not provider:operation with a HullCam provider.
        /// After that it returns true, and any failure leaves result null with error set: a wrong
        /// binding count, a missing module or field, an unknown operation, or an unsupported
        /// delegate type.
        /// </summary>
        public static bool TryBind(Part part, string request, Type delegateType, out Delegate result, out string error) {
            result = null; error = null;
            var parts = (request ?? "").Split(':');
            if (parts.Length != 2) return false;
            string slot = Slot(parts[0]);
            if (slot == null) return false;
            try {
                var nodes = part.GetComponent<RuntimeState>()?.Snapshot?.GetNode("INTEGRATION")?.GetNodes("CAMERA") ?? new ConfigNode[0];
                // A binding counts unless enabled is exactly "false". The generic slot "" accepts
                // any slot, so it works only when one binding matches.
                var bindings = nodes.Where(c => c.GetValue("provider") == "hullcam" && c.GetValue("enabled") != "false" && (slot == "" || c.GetValue("slot") == slot)).ToArray();
                if (bindings.Length != 1) throw new FormatException("Choose one HullCam switching binding, or use UIVAHullCam_<slot> for an explicit slot");
                var binding = bindings[0];
                var target = new Target(part, binding);
                // The module is resolved now so that field and method lookups use its actual type.
                Type type = target.Get().GetType();
                FieldInfo active = type.GetField("camActive"), enabled = type.GetField("camEnabled");
                if (active == null || enabled == null) throw new NotSupportedException("HullCam state API unavailable");
                string operation = parts[1];
                if (operation == "CameraActive" || operation == "CameraEnabled") {
                    var field = operation == "CameraActive" ? active : enabled;
                    // Read failures are reported and read as false.
                    Func<bool> state = () => { try { return (bool)field.GetValue(target.Get()); } catch (Exception e) { IntegrationState.Report(part, "HullCam " + binding.GetValue("slot"), "Camera source missing", e.GetBaseException().Message); return false; } };
                    // Func<double> yields 1 or 0.
                    result = delegateType == typeof(Func<bool>) ? (Delegate)state : delegateType == typeof(Func<double>) ? (Func<double>)(() => state() ? 1 : 0) : null;
                    if (result == null) throw new NotSupportedException("HullCam state requires Func<bool> or Func<double>");
                } else {
                    if (delegateType != typeof(Action<bool>)) throw new NotSupportedException("HullCam action requires Action<bool>");
                    string action;
                    switch (operation) {
                        case "SetActive": case "ActivateCamera": case "ActivateCameraAction": action = "ActivateCameraAction"; break;
                        case "DeactivateCamera": case "DeactivateCameraAction": action = "DeactivateCameraAction"; break;
                        case "NextCameraAction": case "NextCamera": action = "NextCameraAction"; break;
                        case "PreviousCamera": case "PreviousCameraAction": action = "PreviousCameraAction"; break;
                        case "SetEnabled": case "EnableCamera": action = "EnableCamera"; break;
                        default: throw new NotSupportedException("Unsupported HullCam action: " + operation);
                    }
                    MethodInfo method = type.GetMethod(action, BindingFlags.Instance | BindingFlags.Public), deactivate = type.GetMethod("DeactivateCameraAction");
                    if (method == null || (operation == "SetActive" && deactivate == null)) throw new NotSupportedException("HullCam action API unavailable");
                    // Plain actions fire only on true. SetActive and SetEnabled act on both values
                    // but do nothing when camActive or camEnabled already equals the value, and
                    // SetActive false calls DeactivateCameraAction.
                    result = (Action<bool>)delegate (bool value) {
                        if (!value && operation != "SetActive" && operation != "SetEnabled") return;
                        try {
                            PartModule m = target.Get();
                            if ((operation == "SetActive" && (bool)active.GetValue(m) == value) || (operation == "SetEnabled" && (bool)enabled.GetValue(m) == value)) return;
                            MethodInfo call = operation == "SetActive" && !value ? deactivate : method;
                            // Methods taking a parameter receive a KSPActionParam with no action
                            // group and the Activate type.
                            call.Invoke(m, call.GetParameters().Length == 0 ? null : new object[] { new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate) });
                        } catch (Exception e) { IntegrationState.Report(part, "HullCam " + binding.GetValue("slot") + " " + operation, "Action failed", e.GetBaseException().Message); }
                    };
                }
                return true;
            } catch (Exception e) { error = e.GetBaseException().Message; return true; }
        }
    }
}
