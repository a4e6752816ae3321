/*
 * Decides whether a saved layout still fits the IVA it was recorded against after FreeIVA-style
 * patching changed that IVA, and rebinds its prop edits to the current PROP indexes. Match builds
 * candidate Views of the source: raw, stripped, normalised, with trailing hatch props removed, and
 * predicted by FreeIvaPatchRules. It returns the first view whose hash equals a signature stored
 * in the layout. Each View keeps an Origins table from its PROP nodes back to source PROP
 * positions, which Reconcile uses to translate legacy indexes, while identity-stamped edits are
 * resolved through the per-source Facts cache. Reconcile re-stamps edits and writes the portable
 * signature; ReconnectPaths also refreshes paths and the raw signature when the source changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UniversalIVAEditor
{
    // FreeIVA changes ship IVAs after this project is already loaded. This file
    // reconciles compact UIVA records with that changed baseline every time a layout is opened or
    // saved. PortableSourceSignature lets another FreeIVA/no-FreeIVA installation recompile from a
    // mod-neutral IVA while remaining checked against the raw signature on this installation.
    public static class FreeIvaCompatibility
    {
        /// <summary>
        /// Per-source cache keyed by the source's full signature; cleared through Invalidate
        /// whenever the patch rules change, since Additions is computed from them.
        /// </summary>
        private static readonly Dictionary<string, Facts> facts = new Dictionary<string, Facts>();

        /// <summary>
        /// A working copy of an IVA plus, for each of its PROP nodes, the index of the source PROP
        /// it stands for, so an index saved against a variant can be mapped back to the source.
        /// </summary>
        private sealed class View
        {
            public ConfigNode Node;
            /// <summary>
            /// Keys are node references inside Node, not signatures; a value of -1, set by
            /// LegacyPredictions, marks a prop with no counterpart in the source.
            /// </summary>
            public readonly Dictionary<ConfigNode, int> Origins = new Dictionary<ConfigNode, int>();
            /// <summary>
            /// When set, replaces the node signature for matching, so a view can compare as one
            /// variant while its Node and Origins describe another.
            /// </summary>
            public string Comparison;
            public string Hash { get { return Comparison ?? Configuration.Signature(Node); } }

            public View(ConfigNode source)
            {
                // Works on a copy so later stripping or prop removal never touches the caller's
                // node; each PROP's origin starts as its own position.
                Node = Configuration.Copy(source);
                ConfigNode[] props = Node.GetNodes("PROP");
                for (int i = 0; i < props.Length; i++) Origins[props[i]] = i;
            }

            public View Copy()
            {
                View copy = new View(Node);
                copy.Comparison = Comparison;
                ConfigNode[] old = Node.GetNodes("PROP");
                ConfigNode[] now = copy.Node.GetNodes("PROP");
                // The constructor reset origins to plain positions, so they are copied back by
                // position; this relies on Configuration.Copy keeping PROP order and count.
                for (int i = 0; i < now.Length; i++) copy.Origins[now[i]] = Origins[old[i]];
                return copy;
            }

            /// <summary>
            /// Maps a PROP position in this view to a source index; -2 means the saved position
            /// lies outside the view, distinct from -1 for a prop absent from the source.
            /// </summary>
            public int Index(int saved)
            {
                ConfigNode[] props = Node.GetNodes("PROP");
                return saved >= 0 && saved < props.Length ? Origins[props[saved]] : -2;
            }
        }

        /// <summary>
        /// Called by FreeIvaPatchRules.Load, because cached Additions were derived from the
        /// previous rules.
        /// </summary>
        public static void Invalidate() { facts.Clear(); }

        private sealed class Facts
        {
            /// <summary>
            /// Stripped signature of each source PROP, by position.
            /// </summary>
            public string[] Hashes;
            /// <summary>
            /// For each signature, the source positions that hold it in ascending order; a stamped
            /// occurrence number indexes into this array.
            /// </summary>
            public Dictionary<string, int[]> Occurrences;
            /// <summary>
            /// How many props of each signature the matching rules add; empty unless the source
            /// carries FreeIVA evidence.
            /// </summary>
            public Dictionary<string, int> Additions;
        }

        private static Facts Inspect(ConfigNode source)
        {
            string signature = Configuration.Signature(source);
            Facts cached;
            if (facts.TryGetValue(signature, out cached)) return cached;
            string[] hashes = source.GetNodes("PROP").Select(PropSignature).ToArray();
            // For PROP hashes [A, B, A], Occurrences becomes {A: [0, 2], B: [1]}.
            Facts result = new Facts {
                Hashes = hashes,
                Occurrences = Enumerable.Range(0, hashes.Length).GroupBy(i => hashes[i])
                    .ToDictionary(g => g.Key, g => g.ToArray()),
                Additions = Evidence(source) ? FreeIvaPatchRules.AddedProps(source) : new Dictionary<string, int>()
            };
            // Caps the cache at 32 sources by dropping whichever key the dictionary enumerates
            // first.
            if (facts.Count >= 32) facts.Remove(facts.First().Key);
            facts[signature] = result;
            return result;
        }

        private static bool FreeName(string name)
        {
            // Null counts as neither a FreeIva_ prefix nor the exact HandRailInvisible name.
            return (name ?? "").StartsWith("FreeIva_", StringComparison.Ordinal) || name == "HandRailInvisible";
        }

        /// <summary>
        /// True by prop name or by the freeIvaOptional flag that Stamp and Reconcile write.
        /// </summary>
        public static bool Optional(ConfigNode n) { return FreeName(n.GetValue("name")) || n.GetValue("freeIvaOptional") == "true"; }
        public static bool Missing(ConfigNode n) { return n.GetValue("freeIvaMissing") == "true"; }

        // A declarative IVA rule only identifies a self-hosted FreeIVA interior. Normal ship IVAs
        // must not be rejected solely because a matching revision removes an untagged vanilla prop.
        private static bool Evidence(ConfigNode source)
        {
            return source.GetNodes("MODEL").Any(n => (n.GetValue("model") ?? "")
                    .StartsWith("FreeIva/", StringComparison.OrdinalIgnoreCase)) ||
                source.GetNodes("MODULE").Any(n => n.GetValue("name") == "InternalModuleFreeIva");
        }

        /// <summary>
        /// Removes FreeIVA additions from a node tree in place. With modern false only whole child
        /// nodes go; modern true also cleans values, tags, the camera-switch name and release
        /// indexes, and removes more module kinds.
        /// </summary>
        private static void Strip(ConfigNode node, bool modern)
        {
            if (modern) {
                foreach (ConfigNode.Value v in node.values.Cast<ConfigNode.Value>()
                             .Where(v => v.name.StartsWith("FreeIva_", StringComparison.Ordinal))
                             .ToArray()) node.values.Remove(v);
                if (node.HasValue("tags")) {
                    // Drops a run of trailing ?nofreeiva tokens: "a ?nofreeiva ?nofreeiva" becomes
                    // "a", and a tags value holding only the token is removed.
                    string clean = Regex.Replace(node.GetValue("tags"), @"(?: ?\?nofreeiva)+$", "");
                    if (clean.Length == 0) node.RemoveValues("tags"); else node.SetValue("tags", clean, false);
                }
                if (node.name == "MODULE" && node.GetValue("name") == "FreeIvaInternalCameraSwitch") {
                    // Reverses the rename LegacyPredictions applies, so both spellings hash alike.
                    node.SetValue("name", "InternalCameraSwitch", false);
                }
                if (node.GetNodes("MODEL").Any(m => (m.GetValue("model") ?? "")
                        .StartsWith("FreeIva/Props/", StringComparison.OrdinalIgnoreCase))) {
                    // Nodes using FreeIVA's shared prop models carry a release index that must not
                    // be compiled forward into another interior.
                    node.RemoveValues("releaseButtonIndex");
                }
            }
            // Snapshot taken because RemoveNode would otherwise change the collection being
            // iterated; kept children are stripped recursively.
            foreach (ConfigNode child in node.nodes.Cast<ConfigNode>().ToArray()) {
                string name = child.GetValue("name");
                bool module = child.name == "MODULE" && (name == "InternalModuleFreeIva" ||
                    name == "HatchConfig" || name == "ModuleFreeIva" || name == "HandRail" ||
                    (modern && (name == "FreeIvaHatch" ||
                        (name == "PropBuckleButton" && ((child.GetValue("modelName") ?? "")
                             .StartsWith("FreeIva/") ||
                            (child.GetValue("soundName") ?? "").StartsWith("FreeIva/"))))));
                bool freeIvaModel = child.name == "MODEL" &&
                    (child.GetValue("model") ?? "")
                        .StartsWith("FreeIva/", StringComparison.OrdinalIgnoreCase);
                if (module || freeIvaModel || (child.name == "PROP" && FreeName(name))) node.RemoveNode(child);
                else Strip(child, modern);
            }
        }

        // PROP paths index the evaluated PROP sequence before FreeIVA adds a prop. Removing by
        // indexes while keeping this origin table makes that sequence indistinguishable from the
        // unpatched source while leaving non-prop edits in the paths aligned.
        private static View Normal(ConfigNode source)
        {
            // Removes, per signature, as many PROPs as the rules add, scanning from the end so
            // later copies go and earlier ones keep their origins. With hashes [A, B, A] and
            // Additions {A: 1}, position 2 is removed and the rest keep origins 0 and 1.
            View normal = new View(source);
            Facts facts = Inspect(source);
            // Copied so the cached Additions counts are not used up.
            Dictionary<string, int> quotas = new Dictionary<string, int>(facts.Additions);
            foreach (ConfigNode child in normal.Node.GetNodes("PROP").Reverse()) {
                string hash = facts.Hashes[normal.Origins[child]];
                int quota;
                if (quotas.TryGetValue(hash, out quota) && quota > 0) {
                    normal.Node.RemoveNode(child);
                    quotas[hash] = quota - 1;
                }
            }
            Strip(normal.Node, true);
            return normal;
        }

        public static ConfigNode Baseline(ConfigNode source) { return Normal(source).Node; }

        /// <summary>
        /// Stripped first so a prop hashes the same with or without FreeIVA fields; Facts, rule
        /// additions and legacy matching all use this form.
        /// </summary>
        public static string PropSignature(ConfigNode prop)
        {
            ConfigNode clean = Configuration.Copy(prop);
            Strip(clean, true);
            return Configuration.Signature(clean);
        }

        // Recorded layouts may not have a portable signature when they are compared, so also
        // compare the one FreeIVA variant that Strip() can recompile while editing. The cumulative
        // prefixes cover a subset of FreeIVA props removed by the K2 compiler.
        private static IEnumerable<View> Views(ConfigNode source)
        {
            yield return new View(source);
            View noPlacement = new View(source);
            Strip(noPlacement.Node, false);
            yield return noPlacement;
            yield return Normal(source);
            // For each strip mode, removes trailing hatch props one at a time, at most 64, only
            // when the source has FreeIVA evidence, and yields every stage.
            foreach (bool modern in new[] { false, true }) {
                View saved = new View(source);
                Strip(saved.Node, modern);
                for (int removed = 0; removed < 64; removed++) {
                    ConfigNode prop = saved.Node.GetNodes("PROP").LastOrDefault();
                    if (prop == null || !Evidence(source) ||
                        (!(prop.GetValue("name") ?? "").StartsWith("Hatch_", StringComparison.Ordinal) &&
                        !prop.GetNodes("MODULE").Any(m => m.GetValue("name") == "HatchConfig"))) break;
                    saved.Node.RemoveNode(prop);
                    // saved keeps changing, so each stage is yielded as a Copy with its own node
                    // and origins.
                    yield return saved.Copy();
                }
            }
        }

        // Predict old K2 output for a patched source without storing that mod-dependent source copy.
        private static IEnumerable<View> LegacyPredictions(ConfigNode source)
        {
            // Each candidate is the unpatched source copy or a Predict output; Inspect is cached
            // by signature, so repeating it per candidate reuses the first result.
            foreach (ConfigNode result in new[] { Configuration.Copy(source) }.Concat(FreeIvaPatchRules.Predict(source))) {
                Facts sourceFacts = Inspect(source);
                View original = new View(result);
                Dictionary<string, int> seen = new Dictionary<string, int>();
                foreach (ConfigNode prop in original.Node.GetNodes("PROP")) {
                    string hash = PropSignature(prop);
                    // Pairs the nth prop with a signature in the candidate with the nth source
                    // position holding it; beyond the source's count the prop was added by
                    // patching and gets -1. Source [A, B] and candidate [A, B, A] give origins 0,
                    // 1, -1.
                    int n = seen.TryGetValue(hash, out n) ? n : 0;
                    seen[hash] = n + 1;
                    int[] occurrences;
                    original.Origins[prop] = sourceFacts.Occurrences.TryGetValue(hash, out occurrences) && n < occurrences.Length ? occurrences[n] : -1;
                }
                // Keeps the candidate's node and origins but compares by its normalised hash.
                View normal = original.Copy(); normal.Comparison = Normal(result).Hash;
                yield return normal;
                // Four variants per candidate, with or without the camera-switch rename and the
                // ?nofreeiva tag, each also yielded with the hash of its non-modern stripped form:
                // nine views per candidate.
                foreach (bool camera in new[] { false, true }) foreach (bool conflict in new[] { false, true }) {
                    View compiled = original.Copy();
                    if (camera) foreach (ConfigNode module in compiled.Node.GetNodes("MODULE")
                        .Where(m => m.GetValue("name") == "InternalCameraSwitch")) {
                        module.SetValue("name", "FreeIvaInternalCameraSwitch", false);
                    }
                    // With no tags value the concatenation yields just " ?nofreeiva".
                    if (conflict) compiled.Node.SetValue("tags", compiled.Node.GetValue("tags") + " ?nofreeiva", true);
                    yield return compiled;
                    View compatible = compiled.Copy(); ConfigNode stripped = Configuration.Copy(compiled.Node);
                    Strip(stripped, false); compatible.Comparison = Configuration.Signature(stripped);
                    yield return compatible;
                }
            }
        }

        private static View Match(ConfigNode layout, ConfigNode source)
        {
            // Any stored signature that is present must be 64 hex characters, otherwise nothing is
            // matched.
            foreach (string key in new[] { "sourceSignature", "freeIvaBaselineSignature", "portableSourceSignature" }) {
                string value = layout.GetValue(key);
                if (value != null && (value.Length != 64 || value.Any(c => !Uri.IsHexDigit(c)))) return null;
            }
            string raw = layout.GetValue("sourceSignature"), saved = layout.GetValue("freeIvaBaselineSignature");
            // Raw and portable hits return the source itself, so origins equal positions; later
            // checks try sourceSignature against current views then predictions, and
            // freeIvaBaselineSignature against predictions then current views. The first hit wins.
            if (raw == Configuration.Signature(source)) return new View(source);
            if (layout.GetValue("portableSourceSignature") ==
                Configuration.Signature(Baseline(source))) return new View(source);
            // Materialised so each list is built once and searched for both signatures.
            View[] current = Views(source).ToArray();
            foreach (View v in current) if (raw == v.Hash) return v;
            View[] predicted = LegacyPredictions(source).ToArray();
            foreach (View v in predicted) if (raw == v.Hash) return v;
            if (!string.IsNullOrEmpty(saved)) {
                foreach (View v in predicted) if (saved == v.Hash) return v;
                // Also allow accepting the recorded variant after the user changes FreeIVA state.
                foreach (View v in current) if (saved == v.Hash) return v;
            }
            return null;
        }

        public static bool Matches(ConfigNode layout, ConfigNode source)
        {
            return Match(layout, source) != null;
        }

        // Always write a FreeIVA-neutral baseline. The raw source signature distinguishes the
        // installed variant; this one distinguishes the FreeIVA-neutral compiled IVA.
        public static void Capture(ConfigNode layout, ConfigNode source)
        {
            // Hash of Baseline, so installations with and without the patches compute the same
            // value for the same unpatched IVA.
            layout.SetValue("portableSourceSignature", Configuration.Signature(Baseline(source)), true);
        }

        // The prop name is part of the identity so an index cannot silently move onto a different
        // component. The occurrence and count distinguish clone operations created by FreeIVA.
        private static void Stamp(ConfigNode n, ConfigNode source, int index, string prefix, Facts info = null)
        {
            // Records the prop by stripped signature, which same-signature prop it is, and how
            // many there are: hashes [A, B, A] at index 2 give Identity A, Occurrence 1, Count 2.
            // FreeIVA-named or rule-added props are flagged optional so a later absence is
            // tolerated.
            ConfigNode[] props = source.GetNodes("PROP");
            if (index < 0 || index >= props.Length)
                throw new FormatException("Source prop index outside definition: " + index.ToString());
            info = info ?? Inspect(source);
            string hash = info.Hashes[index];
            int[] occurrences = info.Occurrences[hash];
            n.SetValue(prefix + "Identity", hash, true);
            n.SetValue(prefix + "Occurrence", Array.IndexOf(occurrences, index), true);
            n.SetValue(prefix + "Count", occurrences.Length, true);
            if (FreeName(props[index].GetValue("name")) || info.Additions.ContainsKey(hash))
                n.SetValue("freeIvaOptional", "true", true);
        }

        public static void StampEdit(ConfigNode edit, ConfigNode source, int index)
        {
            Stamp(edit, source, index, "source", null);
        }

        // Saving uses the neutral baseline for edits that did not live in a FreeIVA feature. For
        // edits that did, it stays compatible with the variant currently represented in the layout.
        public static void Reconcile(ConfigNode layout, ConfigNode source)
        {
            View match = Match(layout, source);
            // Match does not modify the layout, so throwing here leaves it as it was.
            if (match == null) throw new FormatException("Source IVA changed beyond FreeIVA metadata: " + layout.GetValue("internal"));
            ConfigNode[] props = source.GetNodes("PROP");
            Facts facts = Inspect(source);
            // Clones resolve through cloneIndex and clone-prefixed keys, edits through index and
            // source-prefixed keys.
            foreach (ConfigNode edit in layout.GetNodes("PROP_EDIT")
                         .Concat(layout.GetNodes("PROP_ADD").Where(p => p.HasValue("cloneIndex")))) {
                bool cloned = edit.name == "PROP_ADD";
                string prefix = cloned ? "clone" : "source", indexKey = cloned ? "cloneIndex" : "index";
                int index;
                if (edit.HasValue(prefix + "Identity")) {
                    // Identity path: the signature is looked up in the current source and the
                    // saved occurrence picks one of its positions; an unknown signature is
                    // accepted only for optional edits, which are flagged missing and skipped.
                    int[] occurrences = facts.Occurrences.TryGetValue(edit.GetValue(prefix + "Identity"), out occurrences) ? occurrences : new int[0];
                    int count = int.Parse(Configuration.Required(edit, prefix + "Count"), CultureInfo.InvariantCulture);
                    int saved = int.Parse(Configuration.Required(edit, prefix + "Occurrence"), CultureInfo.InvariantCulture);
                    if (saved < 0 || saved >= count) throw new FormatException("Invalid source occurrence");
                    if (occurrences.Length == 0 && Optional(edit)) { edit.SetValue("freeIvaMissing", "true", true); continue; }
                    // The count must match exactly, because a gained or lost same-signature prop
                    // would shift which position the occurrence means. A non-optional edit with an
                    // unknown signature also fails here, since count is at least 1.
                    if (occurrences.Length != count) throw new FormatException("Ambiguous source prop after FreeIVA change: " + edit.GetValue("name"));
                    index = occurrences[saved];
                } else {
                    // Legacy path: the saved index is a position in the matched variant,
                    // translated through its origins.
                    int saved = int.Parse(Configuration.Required(edit, indexKey), CultureInfo.InvariantCulture);
                    index = match.Index(saved);
                    // -1 means the variant's prop was added by patching; the edit survives only if
                    // that prop is FreeIVA-named or a rule addition, and is stamped against the
                    // variant so the identity path can resolve it if the prop appears in a later
                    // source.
                    if (index == -1) {
                        ConfigNode variantProp = match.Node.GetNodes("PROP")[saved];
                        if (!FreeName(variantProp.GetValue("name")) &&
                            !FreeIvaPatchRules.AddedProps(source).ContainsKey(PropSignature(variantProp)))
                            throw new FormatException("Removed source prop: " + edit.GetValue("name"));
                        Stamp(edit, match.Node, saved, prefix, null); edit.SetValue("freeIvaOptional", "true", true); edit.SetValue("freeIvaMissing", "true", true); continue;
                    }
                    // Also catches -2, a saved position outside the variant.
                    if (index < 0 || props[index].GetValue("name") != edit.GetValue("name"))
                        throw new FormatException("Source prop identity mismatch: " + edit.GetValue("name"));
                    // Reuses facts so the stamp describes the current source, moving the edit onto
                    // the identity path on later runs.
                    Stamp(edit, source, index, prefix, facts);
                }
                // Also checks indexes found through the identity path.
                if (props[index].GetValue("name") != edit.GetValue("name"))
                    throw new FormatException("Source prop name changed: " + edit.GetValue("name"));
                // The resolved source index replaces the saved one and any earlier missing flag is
                // cleared.
                edit.RemoveValues("freeIvaMissing"); edit.SetValue(indexKey, index, true);
            }
            Capture(layout, source);
        }

        public static void ReconnectPaths(ConfigNode layout, ConfigNode source, LayoutEngine.Binding[] bindings)
        {
            // Read before Reconcile; when the raw signature already matches, paths are left as
            // they are.
            bool current = layout.GetValue("sourceSignature") == Configuration.Signature(source);
            Reconcile(layout, source);
            if (current) return;
            foreach (ConfigNode edit in layout.GetNodes("PROP_EDIT").Where(n => !Missing(n))) {
                // Bindings are matched by reconciled index and name; SingleOrDefault throws if
                // several match, and an edit without a binding keeps its path.
                LayoutEngine.Binding b = bindings.SingleOrDefault(x =>
                    x.Index.ToString() == edit.GetValue("index") && x.Name == edit.GetValue("name"));
                if (b != null && edit.HasValue("path")) edit.SetValue("path", b.Path, false);
            }
            // Written only after every edit has been reconnected.
            layout.SetValue("sourceSignature", Configuration.Signature(source), false);
        }
    }
}
