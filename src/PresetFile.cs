/*
 * Turns a saved preset file into a layout snapshot for a given part. It builds a separate catalog
 * from the loaded assets plus the file's own layout and preset definitions, then asks that catalog
 * for the snapshot.
 */
using System;
using System.Linq;

namespace UniversalIVAEditor {
  public static class PresetFile {
    public static ConfigNode Snapshot(ConfigNode root, Catalog assets, string part, int capacity) {
      if (root == null) throw new FormatException("Cannot parse selected preset");
      var presets = root.GetNodes("UIVA_PRESET"); if (presets.Length != 1) throw new FormatException("File must contain exactly one UIVA_PRESET"); var saved = presets[0];
      var catalog = new Catalog();
      foreach (var item in assets.Internals) catalog.Internals.Add(item.Key, item.Value);
      foreach (var item in assets.Props) catalog.Props.Add(item.Key, item.Value);
      foreach (var definition in root.nodes.Cast<ConfigNode>().Where(n => n.name == "UIVA_LAYOUT" || n.name == "UIVA_PRESET")) catalog.AddDefinition(definition, "selected preset");
      // All definition errors are reported together in one exception.
      if (catalog.Errors.Count > 0) throw new FormatException(string.Join("; ", catalog.Errors.ToArray()));
      var layoutName = Configuration.Required(saved, "layout");
      // A layout the file does not define is copied from the assets.
      if (!catalog.Layouts.ContainsKey(layoutName) && assets.Layouts.TryGetValue(layoutName, out var layout)) catalog.Layouts.Add(layoutName, Configuration.Copy(layout));
      var result = catalog.Snapshot(Configuration.Required(saved, "id"), Configuration.Required(saved, "part"), capacity, false);
      // Retargeting to a different part forks the IDs through EditSession, so the result does not
      // share IDs with the saved preset.
      if (result.GetValue("part") != part) { result.SetValue("part", part, false); result.RemoveValues("ownsIVA"); var session = new EditSession(result); session.ForkIds(); result = session.Data; }
      // ownsIVA is never carried over from a preset file.
      result.RemoveValues("ownsIVA");
      return result;
    }
  }
}
