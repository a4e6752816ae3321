/*
 * Finds the external plugins and cameras that prop definitions depend on and turns missing ones
 * into warnings. Scan walks a definition recursively and yields synthetic PLUGIN_REF and
 * CAMERA_REF nodes, and Requirements caches that result per definition node until ClearCache.
 * PropNames gives the prop names a layout ends up with. FlightDiagnostics and Warnings both start
 * from that list and check each named prop's requirements against the loaded assemblies and the
 * vessel's parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UniversalIVAEditor
{
    public static class PropIntegration
    {
        private static ConditionalWeakTable<ConfigNode, ConfigNode[]> references = new ConditionalWeakTable<ConfigNode, ConfigNode[]>();
        /// <summary>
        /// Captures the plugin name and method from a value such as PLUGIN_Foo:Bar, giving name Foo
        /// and method Bar.
        /// </summary>
        private static readonly Regex pluginVariable = new Regex("PLUGIN_([A-Za-z0-9_]+):([A-Za-z0-9_]+)", RegexOptions.Compiled);
        public static void ClearCache() { references = new ConditionalWeakTable<ConfigNode, ConfigNode[]>(); }
        /// <summary>
        /// The whole scan is materialized to an array once per definition node, so later calls
        /// reuse it without rescanning.
        /// </summary>
        public static IEnumerable<ConfigNode> Requirements(ConfigNode definition)
        { return references.GetValue(definition, n => Scan(n).ToArray()); }
        private static IEnumerable<ConfigNode> Scan(ConfigNode definition)
        {
            // Only this node's own values are matched here; values of child nodes are reached by
            // the recursive call at the end of the loop.
            foreach (ConfigNode.Value value in definition.values)
                foreach (Match match in pluginVariable.Matches(value.value ?? ""))
                {
                    var result = new ConfigNode("PLUGIN_REF"); result.AddValue("name", match.Groups[1].Value); result.AddValue("method", match.Groups[2].Value);
                    yield return result;
                }
            foreach (ConfigNode node in definition.nodes)
            {
                // The checks below are not exclusive, so one node can yield several references.
                if (node.name == "MODULE" && MASConfiguration.IsMASModule(node.GetValue("name")))
                {
                    var result = new ConfigNode("PLUGIN_REF"); result.AddValue("name", "AvionicsSystems"); result.AddValue("method", node.GetValue("name"));
                    yield return result;
                }
                if (node.name == "PLUGINACTION" || node.name == "BACKGROUNDHANDLER")
                {
                    var result = new ConfigNode("PLUGIN_REF");
                    result.AddValue("name", node.GetValue("name"));
                    foreach (string key in new[] { "actionMethod", "stateMethod", "method", "isPartModule" })
                        if (node.HasValue(key)) result.AddValue(key, node.GetValue(key));
                    yield return result;
                }
                // cameraTransform may list several names separated by '|', each trimmed and
                // reported on its own.
                if (node.HasValue("cameraTransform"))
                    foreach (string camera in node.GetValue("cameraTransform").Split('|'))
                    {
                        var result = new ConfigNode("CAMERA_REF"); result.AddValue("transform", camera.Trim());
                        yield return result;
                    }
                foreach (ConfigNode child in Scan(node)) yield return child;
            }
        }
        public static IEnumerable<string> PropNames(ConfigNode layout, ConfigNode source)
        {
            // Deletions refer to positions among the source PROP nodes, and only the exact text
            // true counts; int.Parse throws on a marked edit with a missing or non-integer index.
            var deleted = new HashSet<int>(layout.GetNodes("PROP_EDIT").Where(n => n.GetValue("delete") == "true").Select(n => int.Parse(n.GetValue("index"))));
            // Added props are appended after the surviving ones and Distinct collapses repeated
            // names, so each name is checked once.
            return source.GetNodes("PROP").Where((n, i) => !deleted.Contains(i)).Concat(layout.GetNodes("PROP_ADD")).Select(n => n.GetValue("name")).Distinct();
        }
        public static void FlightDiagnostics(ConfigNode layout, Catalog catalog)
        {
            ConfigNode internalNode;
            if (!catalog.Internals.TryGetValue(layout.GetValue("internal"), out internalNode)) return;
            // Nothing is logged unless some prop on the layout references the JSIFAR plugin.
            if (
                !PropNames(layout, internalNode).Any(name =>
                {
                    ConfigNode node;
                    return catalog.Props.TryGetValue(name, out node)
                        && Requirements(node).Any(n => n.GetValue("name") == "JSIFAR");
                })
            )
                return;
            // JSI.JSIFAR is looked up by name across loaded assemblies, taking the first that
            // defines it.
            Type jsifar = AssemblyLoader.loadedAssemblies.Select(a => a.assembly.GetType("JSI.JSIFAR")).FirstOrDefault(t => t != null);
            try
            {
                FieldInfo found = jsifar == null ? null : jsifar.GetField("farFound", BindingFlags.Public | BindingFlags.Static);
                // A missing type or field is treated the same as farFound being false; the catch
                // covers a field value that cannot be cast to bool.
                if (found == null || !(bool)found.GetValue(null))
                    Log.Info("Integration: RPM JSIFAR adapter unavailable or initialization failed. Check RPM/FAR compatibility; preserving Prop configuration cannot replace the adapter.");
                else
                    Log.Trace("Integration: RPM JSIFAR adapter initialized; flap actions use the vessel's FAR control surfaces.");
            }
            catch (Exception ex) { Log.Error("Integration: RPM JSIFAR adapter status could not be read", ex); }
        }
        /// <summary>
        /// Runs lazily as an iterator, so nothing below happens until the caller enumerates; each
        /// distinct message is yielded once.
        /// </summary>
        public static IEnumerable<string> Warnings(ConfigNode layout, Catalog catalog, Part part)
        {
            ConfigNode internalNode;
            if (!catalog.Internals.TryGetValue(layout.GetValue("internal"), out internalNode)) yield break;
            bool farInstalled = AssemblyLoader.loadedAssemblies.Any(a => a.assembly.GetName().Name == "FerramAerospaceResearch");
            // A part not attached to a vessel is checked on its own.
            Part[] parts = part.vessel == null ? new[] { part } : part.vessel.parts.ToArray();
            HashSet<string> seen = new HashSet<string>();
            foreach (string name in PropNames(layout, internalNode))
            {
                ConfigNode prop;
                if (!catalog.Props.TryGetValue(name, out prop)) continue;
                foreach (ConfigNode reference in Requirements(prop))
                {
                    string message = null;
                    if (reference.name == "PLUGIN_REF" && reference.GetValue("name") == "JSIFAR" && !farInstalled) message = "FAR plugin unavailable: " + name + " needs FerramAerospaceResearch and RPM JSIFAR.";
                    if (reference.name == "CAMERA_REF")
                    {
                        string camera = reference.GetValue("transform");
                        if (camera == "CurrentReferenceDockingPortCamera") continue;
                        // A camera counts as present if any part has a model transform of that
                        // name, or a JSIExternalCameraSelector whose cameraIDPrefix starts the
                        // name under ordinal comparison; prefix ExtCam matches ExtCam3.
                        bool present = parts.Any(p => p.FindModelTransform(camera) != null || p.Modules.Cast<PartModule>().Any(m => m.moduleName == "JSIExternalCameraSelector" && m.Fields["cameraIDPrefix"] != null && camera.StartsWith((string)m.Fields["cameraIDPrefix"].GetValue(m), StringComparison.Ordinal)));
                        if (!present) message = "Camera source missing: " + name + " needs '" + camera + "' on the vessel. A Prop alone does not supply the source cockpit's external camera module/model.";
                    }
                    if (message != null && seen.Add(message)) yield return message;
                }
            }
        }
    }
}
