/*
 * Validates, applies and fingerprints ConfigNode presets for IVA layouts, and keeps deleted props
 * hidden while the game runs. Configuration parses comma-separated vectors and quaternions
 * strictly, applies them to transforms, and hashes a canonical length-prefixed serialization with
 * SHA-256. ValidateSnapshot chains these checks over a snapshot, its UIVA_LAYOUT child and the
 * source internal node, throwing FormatException at the first problem. DeletedPropVisibility
 * collects the renderers and colliders under tracked roots. Once retired, it disables them every
 * frame, every physics step and before any camera whose culling mask covers their layers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace UniversalIVAEditor
{
    public static class Configuration
    {
        /// <summary>
        /// Only the child nodes are written, one per line; values stored directly on the root are
        /// left out.
        /// </summary>
        public static string FileText(ConfigNode root) { return string.Join(Environment.NewLine, root.nodes.Cast<ConfigNode>().Select(n => n.ToString())); }
        public static ConfigNode Copy(ConfigNode node) { var copy = new ConfigNode(node.name); node.CopyTo(copy); return copy; }
        /// <summary>
        /// A whitespace-only value counts as missing; otherwise the value itself is returned.
        /// </summary>
        public static string Required(ConfigNode n, string key) { if (string.IsNullOrWhiteSpace(n.GetValue(key))) throw new FormatException("Missing " + key + " in " + n.name); return n.GetValue(key); }
        /// <summary>
        /// The version must be exactly the string "2", and an id must be present.
        /// </summary>
        public static void Versioned(ConfigNode n) { if (Required(n, "version") != "2") throw new FormatException("Unsupported preset format; version 2 required"); Required(n, "id"); }
        /// <summary>
        /// A null value becomes an empty string, which splits into one part, so for a count above
        /// one it fails the count check. "1, 2,3" with count 3 gives [1,2,3], while "1,2" throws.
        /// </summary>
        public static float[] Numbers(string value, int count) { var parts = (value ?? "").Split(','); if (parts.Length != count) throw new FormatException("Expected " + count + " components: " + value); var n = parts.Select(p => float.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray(); if (n.Any(x => float.IsNaN(x) || float.IsInfinity(x))) throw new FormatException("Non-finite transform"); return n; }
        /// <summary>
        /// Only an absent key falls back to the default; a present but malformed value throws.
        /// </summary>
        public static Vector3 Vector(ConfigNode n, string key, Vector3 fallback) { if (!n.HasValue(key)) return fallback; var v = Numbers(n.GetValue(key), 3); return new Vector3(v[0], v[1], v[2]); }
        /// <summary>
        /// Normalised in double precision, so "0,0,0,2" has length 2 and becomes (0,0,0,1). A
        /// length below 1e-8 is rejected rather than divided by.
        /// </summary>
        public static Quaternion Rotation(ConfigNode n, string key = "rotation") { if (!n.HasValue(key)) return new Quaternion(0, 0, 0, 1); var v = Numbers(n.GetValue(key), 4); double length = Math.Sqrt(v.Sum(x => (double)x * x)); if (length < 1e-8) throw new FormatException("Zero quaternion"); return new Quaternion((float)(v[0] / length), (float)(v[1] / length), (float)(v[2] / length), (float)(v[3] / length)); }
        /// <summary>
        /// Parses each component only so that bad input throws. A null node passes, and a missing
        /// scale defaults to one on every axis.
        /// </summary>
        public static void ValidateTransform(ConfigNode n) { if (n == null) return; Vector(n, "position", Vector3.zero); Rotation(n); var s = Vector(n, "scale", Vector3.one); if (s.x <= 0 || s.y <= 0 || s.z <= 0) throw new FormatException("Scale must be positive"); }
        /// <summary>
        /// Validation runs before any assignment, so a malformed node leaves the transform
        /// unchanged instead of half-applied. Absent keys keep the current local values.
        /// </summary>
        public static void ApplyTransform(Transform t, ConfigNode n) { if (n == null) return; ValidateTransform(n); t.localPosition = Vector(n, "position", t.localPosition); if (n.HasValue("rotation")) t.localRotation = Rotation(n); t.localScale = Vector(n, "scale", t.localScale); }
        public static string Signature(ConfigNode source) { var b = new StringBuilder(); Canonical(source, b); using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(b.ToString()))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Values are sorted by name so their order cannot change the signature, but child order
        /// still does. '|' ends the values and '}' closes each node.
        /// </summary>
        static void Canonical(ConfigNode n, StringBuilder b) { Append(b, n.name); foreach (var v in n.values.Cast<ConfigNode.Value>().OrderBy(v => v.name, StringComparer.Ordinal)) { Append(b, v.name); Append(b, v.value); } b.Append('|'); foreach (ConfigNode child in n.nodes) Canonical(child, b); b.Append('}'); }
        /// <summary>
        /// The length prefix keeps neighbouring strings apart: "ab","c" gives "2:ab1:c" but
        /// "a","bc" gives "1:a2:bc". Null hashes like an empty string.
        /// </summary>
        static void Append(StringBuilder b, string s) { s = s ?? ""; b.Append(s.Length).Append(':').Append(s); }
        /// <summary>
        /// propExists reports whether a prop name is available to add, and capacity is the crew
        /// count. Passing false for requireSeatCapacity skips the seat upper bound and the
        /// completeness checks.
        /// </summary>
        public static void ValidateSnapshot(ConfigNode snapshot, ConfigNode source, Func<string, bool> propExists, int capacity, bool requireSeatCapacity = true)
        {
            Versioned(snapshot);
            IntegrationConfiguration.Validate(snapshot);
            EVAConfiguration.Validate(snapshot);
            var layout = snapshot.GetNode("UIVA_LAYOUT") ?? throw new FormatException("Missing layout snapshot"); Versioned(layout); Required(layout, "internal");
            if (snapshot.GetValue("version") != layout.GetValue("version")) throw new FormatException("Mixed preset/layout versions");
            Required(layout, "sourceSignature"); if (!FreeIvaCompatibility.Matches(layout, source)) throw new FormatException("Source IVA changed beyond FreeIva metadata; IVA=" + layout.GetValue("internal") + " saved=" + layout.GetValue("sourceSignature") + " current=" + Signature(source) + "; select the installed IVA again to rebuild this layout");
            FreeIvaCompatibility.Reconcile(layout, source);
            ValidateTransform(snapshot.GetNode("TRANSFORM"));
            // indexes stops two edits from targeting one source prop, ids keeps added-prop IDs
            // unique, and sources keeps identity:occurrence pairs unique. All three compare
            // ordinally.
            var props = source.GetNodes("PROP"); var indexes = new HashSet<int>(); var ids = new HashSet<string>(StringComparer.Ordinal); var sources = new HashSet<string>(StringComparer.Ordinal);
            // "A:0" and "A:1" are distinct placements, but a second "A:0" throws. Edits that
            // FreeIvaCompatibility.Missing flags need only a name and a valid transform. Any other
            // edit needs an in-range index whose source prop has the same name and that no earlier
            // edit used, and a delete flag of exactly "true" or "false" when present.
            foreach (var e in layout.GetNodes("PROP_EDIT")) { var identity = e.GetValue("sourceIdentity") + ":" + e.GetValue("sourceOccurrence"); if (!sources.Add(identity)) throw new FormatException("Duplicate edited source placement"); if (FreeIvaCompatibility.Missing(e)) { Required(e, "name"); ValidateTransform(e); continue; } int i = int.Parse(Required(e, "index"), CultureInfo.InvariantCulture); if (i < 0 || i >= props.Length || props[i].GetValue("name") != Required(e, "name") || !indexes.Add(i)) throw new FormatException("Ambiguous source prop: " + i); if (layout.GetValue("version") == "2") Required(e, "path"); if (e.HasValue("delete") && e.GetValue("delete") != "true" && e.GetValue("delete") != "false") throw new FormatException("Invalid delete flag"); ValidateTransform(e); }
            // A cloneIndex is checked only for props not flagged Missing, and it must point at a
            // source prop of the same name.
            foreach (var a in layout.GetNodes("PROP_ADD")) { if (!ids.Add(Required(a, "id"))) throw new FormatException("Duplicate prop ID"); if (!propExists(Required(a, "name")) && !FreeIvaCompatibility.Optional(a)) throw new FormatException("Missing prop: " + a.GetValue("name")); if (a.HasValue("cloneIndex") && !FreeIvaCompatibility.Missing(a)) { int c = int.Parse(a.GetValue("cloneIndex"), CultureInfo.InvariantCulture); if (c < 0 || c >= props.Length || props[c].GetValue("name") != a.GetValue("name")) throw new FormatException("Invalid cloned prop source"); } ValidateTransform(a); }
            // Because && binds tighter than ||, the upper bound applies only when
            // requireSeatCapacity is set. eyeOffset and viewRotation are parsed only so malformed
            // values throw.
            var slots = new HashSet<int>(); foreach (var s in layout.GetNodes("SEAT")) { int slot = int.Parse(Required(s, "slot"), CultureInfo.InvariantCulture); if (slot < 0 || requireSeatCapacity && slot >= capacity || !slots.Add(slot)) throw new FormatException("Invalid or duplicate seat slot"); Required(s, "transform"); ValidateTransform(s); Vector(s, "eyeOffset", Vector3.zero); Rotation(s, "viewRotation"); }
            // Seat overrides are all or nothing: with capacity 3, slots {0,2} throw, but either no
            // slots or {0,1,2} pass.
            if (requireSeatCapacity && slots.Count != 0 && slots.Count != capacity) throw new FormatException("Seat overrides must define every crew slot");
            // Without overrides, the source needs at least as many InternalSeat modules as crew.
            if (requireSeatCapacity && slots.Count == 0 && source.GetNodes("MODULE").Count(n => n.GetValue("name") == "InternalSeat") < capacity) throw new FormatException("Not enough seats; add a complete seat map");
        }
    }

    public sealed class DeletedPropVisibility : MonoBehaviour
    {
        private readonly List<GameObject> roots = new List<GameObject>();
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<Collider> colliders = new List<Collider>();
        /// <summary>
        /// Reused on every scan to avoid allocating per root.
        /// </summary>
        private readonly List<Renderer> rendererBuffer = new List<Renderer>();
        private readonly List<Collider> colliderBuffer = new List<Collider>();
        /// <summary>
        /// -1 forces the next Refresh to rescan.
        /// </summary>
        private int scannedFrame = -1;
        /// <summary>
        /// Union of the layers of the tracked renderers. Cameras that cannot see any of them are
        /// skipped.
        /// </summary>
        private int layerMask;
        /// <summary>
        /// Set only by Retire, so until then tracking hides nothing.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Duplicates are ignored, and the cache is invalidated so a new root is picked up.
        /// </summary>
        public void Track(GameObject root) { if (!roots.Contains(root)) { roots.Add(root); scannedFrame = -1; } }
        public bool Contains(Transform target)
        {
            // Destroyed roots are skipped, and a root counts as containing itself.
            foreach (var root in roots) if (root != null && (target == root.transform || target.IsChildOf(root.transform))) return true;
            return false;
        }
        public void Retire() { initialized = true; Enforce(); }
        /// <summary>
        /// The static event is subscribed and unsubscribed with enablement, so a disabled component
        /// stops receiving camera callbacks.
        /// </summary>
        void OnEnable() { Camera.onPreCull += BeforeRender; }
        void OnDisable() { Camera.onPreCull -= BeforeRender; }
        /// <summary>
        /// Refresh runs first so the layer mask reflects the current roots.
        /// </summary>
        void BeforeRender(Camera camera) { if (!initialized) return; Refresh(); if ((camera.cullingMask & layerMask) != 0) Enforce(); }
        void LateUpdate() { if (initialized) Enforce(); }
        /// <summary>
        /// Several fixed steps in one frame share that frame's scan.
        /// </summary>
        void FixedUpdate() { if (initialized) Enforce(); }
        void Refresh()
        {
            // Scans at most once per frame, however many cameras or updates call in.
            if (scannedFrame == Time.frameCount) return;
            scannedFrame = Time.frameCount;
            renderers.Clear(); colliders.Clear(); layerMask = 0;
            foreach (var root in roots)
            {
                if (!root) continue;
                rendererBuffer.Clear(); colliderBuffer.Clear();
                // Passing true also collects components on inactive children.
                root.GetComponentsInChildren(true, rendererBuffer);
                root.GetComponentsInChildren(true, colliderBuffer);
                renderers.AddRange(rendererBuffer);
                colliders.AddRange(colliderBuffer);
            }
            // A renderer on layer 16 adds 1 << 16 to the mask.
            foreach (var renderer in renderers) if (renderer) layerMask |= 1 << renderer.gameObject.layer;
        }
        void Enforce()
        {
            Refresh();
            // Each flag is written only when it is still on, and destroyed components are skipped.
            foreach (var renderer in renderers) if (renderer && renderer.enabled) renderer.enabled = false;
            foreach (var collider in colliders) if (collider && collider.enabled) collider.enabled = false;
        }
    }
}
