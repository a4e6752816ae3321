/*
 * Checks, while in flight, whether the props in an IVA model can reach the camera transforms and
 * optional adapter types they need, and records one status row per requirement through
 * IntegrationState.Report. Start skips the editor and runs a first audit one frame later. After
 * that, the vessel-modified event subscribed in Awake sets a dirty flag, and LateUpdate turns that
 * flag into one re-audit. An audit runs only while IntegrationState.Owns the model's part. Camera
 * requirements are matched by counting vessel parts that have the transform, and three adapter
 * names are probed by reflection for their type, their dependency flag and their listed methods.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace UniversalIVAEditor
{
    public sealed class IntegrationAudit : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before Start runs; while it is null, the audit paths do nothing.
        /// </summary>
        public InternalModel Model;
        /// <summary>
        /// Set by the event handler and consumed in LateUpdate, so several modifications in one
        /// frame produce a single audit.
        /// </summary>
        private bool dirty;

        private void Awake()
        {
            GameEvents.onVesselWasModified.Add(Modified);
        }

        private void Modified(Vessel vessel)
        {
            // Ignores events for other vessels; the null-conditional access also covers a missing
            // model or part.
            if (Model?.part != null && Model.part.vessel == vessel) dirty = true;
        }

        private void LateUpdate()
        {
            if (!dirty) return;
            // Cleared before auditing, so an exception thrown by Audit is not retried every frame.
            dirty = false;
            if (Model != null && IntegrationState.Owns(Model.part)) Audit();
        }

        private void OnDestroy()
        {
            GameEvents.onVesselWasModified.Remove(Modified);
        }

        private IEnumerator Start()
        {
            if (HighLogic.LoadedSceneIsEditor) yield break;
            yield return null;
            if (Model != null && IntegrationState.Owns(Model.part)) Audit();
        }

        private void Audit()
        {
            Part part = Model.part;
            Catalog catalog = PresetStore.Library;
            // Computed once per audit: true if any part on the vessel has a module whose name
            // starts with "FAR" (case-sensitive) and contains "Surface" (any case); false when
            // there is no vessel.
            bool farSurfaces = part.vessel != null && part.vessel.parts.Any(p =>
                p.Modules.Cast<PartModule>().Any(m => m.moduleName.StartsWith("FAR", StringComparison.Ordinal) &&
                    m.moduleName.IndexOf("Surface", StringComparison.OrdinalIgnoreCase) >= 0));
            foreach (InternalProp prop in Model.props)
            {
                // Skips null props and props without a catalog entry; a null prop name is looked
                // up as the empty string.
                if (prop == null || !catalog.Props.TryGetValue(prop.propName ?? "", out ConfigNode propCatalog)) continue;
                foreach (ConfigNode requirement in PropIntegration.Requirements(propCatalog))
                {
                    string adapter = requirement.GetValue("name");
                    // The prop ID keeps rows for two instances of the same prop apart; when a
                    // requirement has no name, the transform is used in the key instead.
                    string key = "Prop " + prop.propID + " " + prop.propName + " " + (adapter ?? requirement.GetValue("transform"));
                    if (requirement.name == "CAMERA_REF")
                    {
                        string transform = requirement.GetValue("transform");
                        // The virtual docking-port camera is never counted here.
                        if (transform == "CurrentReferenceDockingPortCamera") continue;
                        // Only exactly one match counts as connected. For example, two docked
                        // parts that both carry the transform give matches=2, which is reported as
                        // missing / ambiguous, and a part with no vessel gives 0.
                        int matches = part.vessel == null ? 0 : part.vessel.parts.Count(p => p.FindModelTransform(transform) != null);
                        IntegrationState.Report(part, key, matches == 1 ? "Connected / flight unverified" : "Camera source missing / ambiguous", transform + " matches=" + matches);
                        continue;
                    }
                    // Named requirements for any other adapter produce no row.
                    if (adapter != "JSIFAR" && adapter != "JSIChatterer" && adapter != "JSIInternalRPMButtons") continue;
                    try
                    {
                        // Uses the first loaded assembly that defines the type JSI.<adapter>.
                        Type type = AssemblyLoader.loadedAssemblies.Select(a => a.assembly.GetType("JSI." + adapter)).FirstOrDefault(t => t != null);
                        if (type == null) { IntegrationState.Report(part, key, "Not installed", "RPM adapter type missing"); continue; }
                        // JSIFAR reads farFound and the other two adapters read chattererFound; if
                        // the field does not exist, the dependency is treated as present.
                        var present = type.GetField(adapter == "JSIFAR" ? "farFound" : "chattererFound", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        if (present != null && !(bool)present.GetValue(null)) { IntegrationState.Report(part, key, "Not installed / incompatible API", "RPM optional adapter reports dependency unavailable"); continue; }
                        // Each key that names a method gets its own row, whose key is suffixed
                        // with the method name.
                        foreach (string action in new[] { "actionMethod", "stateMethod", "method" })
                        {
                            string method = requirement.GetValue(action);
                            if (string.IsNullOrEmpty(method)) continue;
                            // Matches on the name only among public instance methods, so overloads
                            // are not told apart.
                            bool exists = type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Any(m => m.Name == method);
                            IntegrationState.Report(part, key + " " + method, exists ? "Available / flight unverified" : "Method binding failed", exists ? "Adapter method present; native delegate results logged separately" : "Adapter API does not expose method");
                        }
                        if (adapter == "JSIFAR")
                        {
                            IntegrationState.Report(part, key + " surfaces", farSurfaces ? "Available / flight unverified" : "Unavailable on vessel", farSurfaces ? "FAR control surface module found" : "No FAR control surface module found; cockpit modules are not copied");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any reflection or cast failure collapses into one row under the base
                        // key, holding the innermost exception message.
                        IntegrationState.Report(part, key, "Initialization failed", ex.GetBaseException().Message);
                    }
                }
            }
        }
    }
}
