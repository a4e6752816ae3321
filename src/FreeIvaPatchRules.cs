/*
 * Holds patch rules loaded from one file and applies them to an IVA node to predict the patched
 * IVA. For selects rules whose internal-name and model patterns fit the source; AddedProps counts
 * the PROP nodes their patches insert. Predict applies the patches in order through Apply,
 * yielding the patched copy and, when seats carry a FreeIva_SeatBelt value, a further copy with
 * belt models and buckle buttons. Describe turns a patch node into a rule in the stored format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace UniversalIVAEditor
{
    // Declarative FreeIVA patch rules loaded from disk; this file carries their patch semantics
    // so the props FreeIVA adds to an IVA can be predicted.
    public static class FreeIvaPatchRules
    {
        private static string loadedPath;
        private static ConfigNode[] rules = new ConfigNode[0];
        public static void Load(string path)
        {
            // The same path is not reloaded; otherwise the compatibility cache is cleared because
            // its addition counts came from the old rules. A missing or unloadable file leaves no
            // rules.
            if (loadedPath == path) return;
            FreeIvaCompatibility.Invalidate();
            rules = File.Exists(path) ? ConfigNode.Load(path)?.GetNodes("UIVA_FREEIVA_RULE") ?? new ConfigNode[0] : new ConfigNode[0];
            loadedPath = path;
        }

        public static ConfigNode Describe(ConfigNode patch)
        {
            string text = patch.name;
            if (!text.StartsWith("@INTERNAL", StringComparison.Ordinal)) return null;
            // Bracketed text after @INTERNAL and after #model becomes the name and model patterns,
            // so @INTERNAL[A*] yields internal A*; a patch with neither returns null.
            Match internalMatch = Regex.Match(text, @"^@INTERNAL\[([^\]]+)\]"), modelMatch = Regex.Match(text, @"#model\[([^\]]+)\]");
            if (!internalMatch.Success && !modelMatch.Success) return null;
            ConfigNode rule = new ConfigNode("UIVA_FREEIVA_RULE");
            if (internalMatch.Success) rule.AddValue("internal", internalMatch.Groups[1].Value);
            if (modelMatch.Success) rule.AddValue("model", modelMatch.Groups[1].Value);
            // The whole patch is the rule's only child node, which For reads back with Single.
            rule.AddNode(Configuration.Copy(patch));
            return rule;
        }

        private static bool Pattern(string value, string pattern)
        {
            // Each |-separated alternative must match the whole value, with * for any run and ?
            // for one character: "Hatch_*|Rail" matches "Hatch_2" and "Rail" but not "Rail2". Null
            // is matched as empty.
            return pattern.Split('|').Any(p => Regex.IsMatch(value ?? "", "^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$"));
        }

        private static IEnumerable<ConfigNode> For(ConfigNode source)
        {
            // An absent pattern does not restrict; a model pattern needs at least one MODEL to
            // match. Single throws if a rule has no child or several.
            return rules.Where(r => (!r.HasValue("internal") || Pattern(source.GetValue("name"), r.GetValue("internal"))) &&
                (!r.HasValue("model") || source.GetNodes("MODEL").Any(m => Pattern(m.GetValue("model"), r.GetValue("model")))))
                .Select(r => r.nodes.Cast<ConfigNode>().Single());
        }

        public static Dictionary<string, int> AddedProps(ConfigNode source)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (ConfigNode patch in For(source))
                foreach (ConfigNode prop in patch.GetNodes("PROP")) {
                    string hash = FreeIvaCompatibility.PropSignature(prop);
                    int n; counts[hash] = counts.TryGetValue(hash, out n) ? n + 1 : 1;
                }
            return counts;
        }

        public static IEnumerable<ConfigNode> Predict(ConfigNode source)
        {
            ConfigNode result = Configuration.Copy(source);
            ConfigNode[] patches = For(source).ToArray();
            // No matching rule means nothing is yielded.
            if (patches.Length == 0) yield break;
            foreach (ConfigNode patch in patches) Apply(result, patch);
            yield return result;
            // Many FreeIVA overrides specialize a shared IVA by adding or reusing SeatBelt N models,
            // then connecting each model to the buckle button with the same release index.
            ConfigNode compiled = Configuration.Copy(result); int releaseButtons = 0;
            // GetNodes returns an array, so modules added inside the loop are not visited.
            foreach (ConfigNode module in compiled.GetNodes("MODULE")
                .Where(n => n.GetValue("name") == "InternalSeat" && n.HasValue("FreeIva_SeatBelt"))) {
                string model = module.GetValue("FreeIva_SeatBelt");
                ConfigNode added = compiled.AddNode("MODEL"); added.AddValue("model", model);
                // The nth belted seat gets SeatBelt_n and a button on Release,n; with two belted
                // seats these are 0 and 1, and releaseButtonIndex becomes 1.
                added.AddValue("name", "SeatBelt_" + releaseButtons.ToString());
                ConfigNode button = compiled.AddNode("MODULE"); button.AddValue("name", "PropBuckleButton");
                button.AddValue("transformName", "Release," + releaseButtons.ToString());
                // Two belt models get a sound; any other model is named on the button instead.
                if (model == "FreeIva/Props/Harness_5pt") button.AddValue("soundName", "FreeIva/Sounds/BuckleButton");
                else if (model == "FreeIva/Props/ShoulderBelt") button.AddValue("soundName", "FreeIva/Sounds/SeatBelt");
                else button.AddValue("modelName", model);
                ConfigNode internalModule = compiled.GetNodes("MODULE")
                    .FirstOrDefault(n => n.GetValue("name") == "InternalModuleFreeIva");
                if (internalModule != null) {
                    // Added under the first InternalModuleFreeIva, attaching each belt to its
                    // seat's transform.
                    ConfigNode reparent = internalModule.AddNode("Reparent");
                    reparent.AddValue("childTransformName", "SeatBelt_" + releaseButtons.ToString());
                    reparent.AddValue("parentTransformName", module.GetValue("seatTransformName"));
                    reparent.AddValue("localPosition", "0,0,0"); reparent.AddValue("localRotation", "0,0,0");
                }
                releaseButtons++;
            }
            if (releaseButtons > 0) { compiled.SetValue("releaseButtonIndex", releaseButtons - 1, true); yield return compiled; }
        }

        private static void Apply(ConfigNode target, ConfigNode patch)
        {
            foreach (ConfigNode.Value v in patch.values) {
                string name = v.name;
                // @ and % set the unprefixed value, creating it if absent; ! and - value removals
                // are ignored; plain values are appended.
                if (name.StartsWith("@") || name.StartsWith("%")) target.SetValue(name.Substring(1), v.value, true);
                else if (!name.StartsWith("!") && !name.StartsWith("-")) target.AddValue(name, v.value);
            }
            foreach (ConfigNode command in patch.nodes) {
                if (command.name == "MODEL" || command.name == "MODULE" || command.name == "PROP") {
                    target.AddNode(Configuration.Copy(command));
                    continue;
                }
                // Accepts @MODULE[name], !PROP[name],2 or -PROP[name],*: no index picks the first
                // match, a number the nth from zero, * all of them. Any other form is skipped.
                Match match = Regex.Match(command.name, @"^([@!-])(MODULE|PROP)\[([^\]]+)\](?:,(\*|\d+))?$");
                if (!match.Success) continue;
                IEnumerable<ConfigNode> selected = target.GetNodes(match.Groups[2].Value)
                    .Where(n => Pattern(n.GetValue("name"), match.Groups[3].Value));
                string index = match.Groups[4].Value;
                if (index != "*") selected = selected.Skip(string.IsNullOrEmpty(index) ? 0 : int.Parse(index)).Take(1);
                // ToArray so removals do not disturb the filtered enumeration; @ applies the
                // command recursively to each chosen node, ! and - remove it.
                foreach (ConfigNode old in selected.ToArray()) {
                    if (match.Groups[1].Value == "@") Apply(old, command); else target.RemoveNode(old);
                }
            }
        }
    }
}
