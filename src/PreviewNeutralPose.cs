/*
 * Computes a neutral preview pose for an IVA prop and writes it onto a copied transform hierarchy.
 * Detect builds a Plan from two sources. Live FSartificialHorizon components have their outer ring
 * reset to identity. In the prop's library definition, JSIVariableAnimator sets become Rules
 * through ParseRpmRule, and other animated modules only add warnings. Plans are cached per prop
 * until ClearCache, and Apply maps each rule's authored transform through the caller's copy
 * function before setting the adjusted local value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UniversalIVAEditor
{
    public static class PreviewNeutralPose
    {
        /// <summary>
        /// Absolute makes Apply replace the authored rotation instead of composing with it.
        /// </summary>
        public sealed class Rule
        {
            public string Target;
            public string Channel;
            public Vector3 Value;
            public Quaternion Rotation;
            public bool Absolute;
        }
        private sealed class Plan
        {
            public readonly List<Rule> Rules = new List<Rule>();
            public readonly List<string> Warnings = new List<string>();
        }
        /// <summary>
        /// Weakly keyed, so a cached Plan lives only as long as its prop; ClearCache forces
        /// detection to run again.
        /// </summary>
        private static ConditionalWeakTable<InternalProp, Plan> plans = new ConditionalWeakTable<InternalProp, Plan>();
        private static readonly Dictionary<Type, FieldInfo> horizonFields = new Dictionary<Type, FieldInfo>();
        public static void ClearCache() { plans = new ConditionalWeakTable<InternalProp, Plan>(); }
        public static Rule ParseRpmRule(ConfigNode set)
        {
            // Sets with thresholds, modulo or named animations are not a plain linear
            // interpolation, so they yield no rule and Detect reports them as retained.
            if (set.HasValue("threshold") || set.HasValue("modulo") || set.HasValue("animationName")) return null;
            float[] scale = Configuration.Numbers(Configuration.Required(set, "scale"), 2);
            if (scale[0] == scale[1]) return null;
            // p is where a variable value of zero falls inside the scale range, clamped to 0..1:
            // scale 0,100 gives 0, scale -10,10 gives 0.5, and scale 20,100 gives -0.25 clamped to
            // 0. Equal bounds would divide by zero, hence the check above.
            float p = Mathf.Clamp01((0f - scale[0]) / (scale[1] - scale[0]));
            if (string.Equals(set.GetValue("reverse"), "true", StringComparison.OrdinalIgnoreCase)) p = 1f - p;
            // Only the first channel in this order with both Start and End becomes the rule, so a
            // set animating rotation and translation previews only its rotation.
            foreach (string key in new[] { "localRotation", "localTranslation", "localScale" })
                if (set.HasValue(key + "Start") && set.HasValue(key + "End"))
                {
                    Vector3 start = Configuration.Vector(set, key + "Start", Vector3.zero), end = Configuration.Vector(set, key + "End", Vector3.zero);
                    Rule rule = new Rule { Target = Configuration.Required(set, "controlledTransform").Trim(), Channel = key, Value = Vector3.Lerp(start, end, p) };
                    // With longPath the lerped Euler angles are converted directly, keeping the
                    // long way round; otherwise Slerp takes the shortest arc between the two end
                    // rotations.
                    if (key == "localRotation") rule.Rotation = set.HasValue("longPath") ? Quaternion.Euler(rule.Value) : Quaternion.Slerp(Quaternion.Euler(start), Quaternion.Euler(end), p);
                    return rule;
                }
            return null;
        }
        private static bool Dynamic(ConfigNode node) { return node.HasValue("animationName") || node.HasValue("controlledTransform") || node.HasValue("localRotationStart") || node.nodes.Cast<ConfigNode>().Any(Dynamic); }
        private static Plan Detect(InternalProp source)
        {
            Plan plan = new Plan();
            foreach (InternalModule module in source.GetComponents<InternalModule>())
            {
                if (module.GetType().Name == "FSartificialHorizon")
                {
                    Type type = module.GetType();
                    FieldInfo field;
                    if (!horizonFields.TryGetValue(type, out field)) horizonFields[type] = field = type.GetField("outerRingName");
                    string value = (field != null ? field.GetValue(module) : null) as string;
                    if (!string.IsNullOrEmpty(value)) plan.Rules.Add(new Rule { Target = value, Channel = "localRotation", Rotation = Quaternion.identity, Absolute = true });
                }
            }
            string name = source.propName;
            if (string.IsNullOrEmpty(name)) name = source.gameObject.name.Replace("(Clone)", "");
            ConfigNode definition;
            // propName falls back to the GameObject name without (Clone); an unknown prop keeps
            // only the horizon rules.
            if (PresetStore.Library.Props.TryGetValue(name, out definition))
                foreach (ConfigNode module in definition.GetNodes("MODULE"))
                {
                    string moduleName = module.GetValue("name");
                    if (moduleName == "FSartificialHorizon") continue;
                    if (moduleName == "JSIVariableAnimator")
                    {
                        foreach (ConfigNode set in module.GetNodes("VARIABLESET"))
                            if (Dynamic(set))
                                try { Rule rule = ParseRpmRule(set); if (rule != null) plan.Rules.Add(rule); else plan.Warnings.Add(moduleName + ": dynamic animation retained in authored pose"); }
                                catch (FormatException) { plan.Warnings.Add(moduleName + ": expression-driven pose retained (no flight variable evaluation)"); }
                                catch (OverflowException) { plan.Warnings.Add(moduleName + ": expression-driven pose retained (no flight variable evaluation)"); }
                    }
                    else if (Dynamic(module)) plan.Warnings.Add(moduleName + ": dynamic pose has no preview adapter; authored pose retained");
                }
            Log.Trace("Preview pose detection: " + name + " rules=" + plan.Rules.Count + " warnings=" + plan.Warnings.Count);
            return plan;
        }
        public static void Apply(InternalProp source, System.Func<Transform, Transform> copy, System.Action<string> warning = null)
        {
            Plan plan = plans.GetValue(source, Detect);
            // Rules sharing a target and channel are all skipped rather than one being chosen.
            HashSet<string> conflicts = new HashSet<string>(plan.Rules.GroupBy(r => r.Target + ":" + r.Channel).Where(g => g.Count() > 1).Select(g => g.Key));
            foreach (Rule rule in plan.Rules)
            {
                Transform authored = source.FindModelTransform(rule.Target), target = authored == null ? null : copy(authored);
                if (target == null) { if (warning != null) warning(source.propName + ": preview target missing: " + rule.Target); continue; }
                if (conflicts.Contains(rule.Target + ":" + rule.Channel)) { if (warning != null) warning(source.propName + ": multiple pose controllers; authored pose retained: " + rule.Target); continue; }
                // Base values come from the authored transform, so repeating Apply recomputes the
                // same pose instead of stacking offsets while copy returns a separate transform;
                // relative rotations multiply on the right, in the transform's local frame.
                if (rule.Channel == "localRotation") target.localRotation = rule.Absolute ? rule.Rotation : authored.localRotation * rule.Rotation;
                else if (rule.Channel == "localTranslation") target.localPosition = authored.localPosition + rule.Value;
                else if (rule.Channel == "localScale") target.localScale = authored.localScale + rule.Value;
            }
            // Warnings are reported once per distinct text and only when a callback was given;
            // rules are applied either way.
            if (warning != null) foreach (string value in plan.Warnings.Distinct()) warning(source.propName + ": " + value);
        }
    }
}
