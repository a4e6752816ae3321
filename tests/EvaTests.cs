/*
 * Checks EVA entrances in flight and the runtime pieces behind them. EvaTests apply an entrance,
 * and in one case a ladder, in the editor. They then run flight commands and read the printed
 * airlock, ladder and hatch lines. EvaRuleTests call EVAEntryBinding's private hooks by reflection
 * and drive EVAExternalAnchors directly, inside the shared Game collection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    public class EvaTests
    {
        const string Active = "GameData/UniversalIVAEditor/UserPresets/Active/examplePod.cfg";
        /// <summary>
        /// Editor steps that add one external entrance at 0.1, 0.2, 0.9 on examplePod; each test
        /// appends its own steps.
        /// </summary>
        static readonly string[] Entrance = { "editor examplePod", "launcher", "click examplePod", "click EVA", "click Add Entrance",
            "click External Entry", "type position:0 0.1", "type position:1 0.2", "type position:2 0.9", "click Set" };

        [Fact]
        public void EntranceAndLadderGiveAirlockAndLadderAreaUntilReset()
        {
            var host = new HostSession("reviva");
            var lines = new List<string>(Entrance) { "click Add Ladder area", "type position:1 0.5", "click Set", "click Apply for Part" };
            host.Run(lines.ToArray());
            // The file is edited by hand after Apply, so the ladder box printed in flight must
            // read 0.6, 1.5, 0.3, not the editor's 0.4, 1, 0.3.
            host.Write(Active, host.Read(Active).Replace("scale = 0.4,1,0.3", "scale = 0.6,1.5,0.3"));
            string output = host.Run("flight examplePod 1", "ivaselect my-iva", "iva", "ivaselect 0", "iva");
            // Output is split at each ivaselect: applied holds the run with the layout selected,
            // and reset holds the run after selecting 0.
            string applied = output.Substring(output.IndexOf("> ivaselect my-iva")), reset = output.Substring(output.IndexOf("> ivaselect 0"));
            // The entrance's EXIT id, read from the saved file, is the suffix of the airlock name.
            string exit = Regex.Match(host.Read(Active), @"EXIT\s*\{\s*id = (\w+)").Groups[1].Value;
            Assert.Contains("examplePod airlock UIVA_Airlock_" + exit, applied);
            Assert.Contains(" Airlock UIVA_Airlock_" + exit + " in model local (0.1,0.2,0.9) (0,180,0) world (0.1,0.2,0.9) box (1,1,1) trigger", applied);
            Assert.Matches(@" Ladder UIVA_Ladder_\w+ in model local \(0,0.5,0\) \(0,0,0\) world \(0,0.5,0\) box \(0.6,1.5,0.3\) trigger", applied);
            // With selection 0 the part reports no airlock, and none of the added airlock or
            // ladder objects remain.
            Assert.Contains("examplePod airlock -", reset);
            Assert.DoesNotContain("UIVA_Airlock_", reset);
            Assert.DoesNotContain("UIVA_Ladder_", reset);
        }

        [Fact]
        public void FreeIvaHatchIsBoundToTheEntranceAnchor()
        {
            var host = new HostSession("freeiva");
            var lines = new List<string>(Entrance) { "click Apply for Part" };
            host.Run(lines.ToArray());
            string output = host.Run("flight examplePod 1", "hatch 0");
            Assert.Contains("FreeIVA owned-entry lifecycle hooks installed", output);
            Assert.Matches(@"hatch 0 UIVA_Hatch_\w+: airlock UIVA_Airlock_\w+ world \(0.1,0.2,0.9\) CanEVA=True", output);
        }
    }

    [Collection("Game")]
    public class EvaRuleTests
    {
        /// <summary>
        /// Invokes a private static hook on EVAEntryBinding. A void hook returns null, which ??
        /// turns into true, so only a returned false reads as false.
        /// </summary>
        static bool Hook(string name, InternalModule module)
            => typeof(EVAEntryBinding).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { module }) as bool? ?? true;

        [Fact]
        public void BindingOwnsOnlyItsNativeModuleAndSkipsItsSecondAwake()
        {
            var hatch = new GameObject("hatch");
            InternalModule native = hatch.AddComponent<InternalModule>(), other = hatch.AddComponent<InternalModule>();
            var binding = hatch.AddComponent<EVAEntryBinding>();
            binding.Native = native;
            // Before the native module has awoken, its Awake is allowed.
            Assert.True(Hook("BeforeAwake", native));
            // AfterAwake on another module leaves the binding unmarked; only the native module
            // sets Awakened.
            Hook("AfterAwake", other);
            Assert.False(binding.Awakened);
            Hook("AfterAwake", native);
            Assert.True(binding.Awakened);
            // A second Awake of the native module is blocked, while other modules and modules
            // without a binding still pass.
            Assert.False(Hook("BeforeAwake", native));
            Assert.True(Hook("BeforeAwake", other));
            Assert.True(Hook("BeforeAwake", new GameObject("plain").AddComponent<InternalModule>()));
        }

        sealed class Anchor { public bool Dead; }

        [Fact]
        public void AnchorsAreRecreatedWhenDeadAndReleasedWhenUnused()
        {
            // made counts factory calls, so the test can tell reuse from re-creation.
            int made = 0;
            var anchors = new EVAExternalAnchors<Anchor>(a => !a.Dead);
            Func<Anchor> create = () => { made++; return new Anchor(); };
            Anchor a = anchors.Resolve("a", create);
            Assert.Same(a, anchors.Resolve("a", create));
            // Keys are case-sensitive, so A gets its own anchor.
            Assert.NotSame(a, anchors.Resolve("A", create));
            a.Dead = true;
            Anchor again = anchors.Resolve("a", create);
            Assert.NotSame(a, again);
            // Three anchors were made: a, A, and the replacement for the dead a.
            Assert.Equal(3, made);
            Anchor b = anchors.Resolve("b", create);
            anchors.Resolve("c", create).Dead = true;
            var retired = new List<Anchor>();
            // Only a and A are still used. Live b is handed to the callback, while dead c is
            // dropped without it.
            anchors.ReleaseUnused(new HashSet<string> { "a", "A" }, retired.Add);
            Assert.Equal(new[] { b }, retired);
            Assert.Same(again, anchors.Resolve("a", create));
            Assert.NotSame(b, anchors.Resolve("b", create));
            anchors.ReleaseUnused(new HashSet<string>(), retired.Add);
            // Releasing with an empty set retires the three remaining live anchors (a, A and the
            // new b), making four in all.
            Assert.Equal(4, retired.Count);
            Assert.Contains(again, retired);
        }
    }
}
