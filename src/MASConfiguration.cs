/*
 * Decides whether a layout needs MAS, then builds, stores and checks the MAS profile node kept
 * under a snapshot's INTEGRATION node. Select picks where the flight computer module comes from,
 * in a fixed order. Profile and Sanitize wrap and clean that module, and Attach writes the result
 * into a copy of the snapshot. Validate enforces the one-profile, one-module shape that the
 * runtime later reads. ComputerId derives a stable computer identifier from a part's persistent
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UniversalIVAEditor {
  public static class MASConfiguration {
    /// <summary>
    /// A null name is compared as empty, so it matches nothing instead of throwing.
    /// </summary>
    public static bool IsMASModule(string name) => name == "MASComponent" || name == "MASMonitor" || name == "MASNavBall" || (name ?? "").StartsWith("AvionicsSystems.", StringComparison.Ordinal);
    public static bool Needs(ConfigNode snapshot, Catalog catalog) {
      var layout = snapshot?.GetNode("UIVA_LAYOUT");
      // A missing layout, or an internal the catalog doesn't know, means MAS is not needed.
      if (layout == null || !catalog.Internals.TryGetValue(layout.GetValue("internal") ?? "", out var internalNode)) return false;
      if (internalNode.GetNodes("MODULE").Any(n => IsMASModule(n.GetValue("name")))) return true;
      // Otherwise each prop the layout places is checked; prop names missing from the catalog are
      // skipped.
      return PropIntegration.PropNames(layout, internalNode).Any(name => catalog.Props.TryGetValue(name ?? "", out var prop) && prop.GetNodes("MODULE").Any(n => IsMASModule(n.GetValue("name"))));
    }
    public static ConfigNode Sanitize(ConfigNode module) {
      if (module == null || module.GetValue("name") != "MASFlightComputer") throw new FormatException("Expected a MASFlightComputer configuration");
      var result = Configuration.Copy(module); result.name = "MODULE";
      // Per-instance identity and enable state are stripped so a copied module carries nothing
      // from its source part; the runtime adds a fresh flightComputerId when it creates the
      // module.
      foreach (var transient in new[] { "flightComputerId", "shipDescription", "persistentId", "isEnabled" }) result.RemoveValues(transient);
      return result;
    }
    public static ConfigNode Defaults() {
      var module = new ConfigNode("MODULE"); module.AddValue("name", "MASFlightComputer"); module.AddValue("requiresPower", true);
      module.AddNode("PERSISTENT_VARIABLES"); module.AddNode("RPM_COLOROVERRIDE");
      return module;
    }
    static ConfigNode Profile(string kind, string part, ConfigNode module) {
      var result = new ConfigNode("MAS"); result.AddValue("source", kind);
      if (!string.IsNullOrEmpty(part)) result.AddValue("sourcePart", part);
      result.AddNode(Sanitize(module)); return result;
    }
    public sealed class Candidate {
      public string Part; public string[] Internals; public ConfigNode Module;
    }
    public static ConfigNode Select(ConfigNode snapshot, ConfigNode existing, string targetPart, IEnumerable<Candidate> candidates) {
      // The order is: a module already on the target part, then a profile saved in the snapshot,
      // then a donor part sharing the internal, then Defaults.
      if (existing != null) return Profile("native", targetPart, existing);
      var snapshotProfile = snapshot.GetNode("INTEGRATION")?.GetNode("MAS");
      // The saved profile keeps its source values, but its MODULE is sanitized again; Sanitize
      // throws if that node is missing or not a flight computer.
      if (snapshotProfile != null) { var result = Configuration.Copy(snapshotProfile); result.RemoveNodes("MODULE"); result.AddNode(Sanitize(snapshotProfile.GetNode("MODULE"))); return result; }
      var internalName = snapshot.GetNode("UIVA_LAYOUT").GetValue("internal");
      var seen = new HashSet<string>(StringComparer.Ordinal);
      // Candidates are sorted by part name, so if donors B and A both list the internal, A
      // supplies the module; a null Internals array never matches.
      foreach (var c in candidates.OrderBy(c => c.Part, StringComparer.Ordinal)) if (c.Module != null && (c.Internals ?? new string[0]).Contains(internalName, StringComparer.Ordinal)) {
        var module = Sanitize(c.Module); if (seen.Add(Configuration.Signature(module))) return Profile("original", c.Part, module);
      }
      return Profile("default", null, Defaults());
    }
    public static ConfigNode Attach(ConfigNode snapshot, ConfigNode profile) {
      // Works on a copy, so the caller's snapshot is unchanged; an earlier MAS profile is
      // replaced, never merged.
      var result = Configuration.Copy(snapshot); var integrations = result.GetNode("INTEGRATION") ?? result.AddNode("INTEGRATION"); integrations.RemoveNodes("MAS"); integrations.AddNode(Configuration.Copy(profile)); return result;
    }
    public static void Validate(ConfigNode snapshot) {
      // A snapshot with no MAS profile passes; only a second MAS node is rejected here.
      var integrations = snapshot.GetNode("INTEGRATION"); if (integrations == null) return; var profiles = integrations.GetNodes("MAS"); if (profiles.Length > 1) throw new FormatException("Duplicate MAS profile"); if (profiles.Length == 0) return;
      // Sanitize is called only for its check, which throws when the single module is not a flight
      // computer.
      var modules = profiles[0].GetNodes("MODULE"); if (modules.Length != 1) throw new FormatException("MAS profile requires one computer MODULE"); Sanitize(modules[0]);
      if (profiles[0].GetNodes("MODULE").Any(n => n.GetValue("name") != "MASFlightComputer")) throw new FormatException("MAS profile contains an unrelated module");
    }
    public static string ComputerId(uint persistentPartId) {
      // Zero means the part has no persistent identity yet, so no ID can be derived.
      if (persistentPartId == 0) throw new InvalidOperationException("Waiting for KSP part persistent identity");
      // Hashing a fixed prefix plus the invariant decimal ID gives the same result on every load,
      // so part ID 42 always maps to the same GUID.
      using var sha = SHA256.Create(); var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("UniversalIVAEditor.MAS/v1:" + persistentPartId.ToString(CultureInfo.InvariantCulture)));
      // Only the first 16 of the 32 hash bytes fit a Guid.
      return new Guid(bytes.Take(16).ToArray()).ToString("D");
    }
  }
}
