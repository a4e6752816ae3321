/*
 * Covers the IVA Switch integration in two ways. A host run registers presets, switches between
 * them in flight, saves vessels and reloads them after the preset files change. Unit checks cover
 * choice keys, content fingerprints and the list commit helper. The host test copies the active
 * preset under new ids into a second file, so two presets for the same part sit side by side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    [Collection("Game")]
    public class RevivaTests
    {
        [Fact]
        public void J23_PresetsListedSelectedAndOriginalRestored()
        {
            // Enabling mas as well lets a MAS prop be placed, so its audio component can be
            // checked in flight.
            var host = new HostSession("reviva,mas");
            Assert.Contains("Preset registered in IVA Switch", host.Run("editor examplePod", "launcher", "click examplePod", "click ExampleCabinSpace",
                "click Props", "click ExampleMASButton", "click Apply for Part", "show"));
            string active = host.Read("GameData/UniversalIVAEditor/UserPresets/Active/examplePod.cfg");
            // Cuts the active file before UIVA_DEFAULT and adds x to both id prefixes so the ids
            // differ. It also inserts a layout transform position so the two presets can be told
            // apart in flight.
            string copy = active.Substring(0, active.IndexOf("UIVA_DEFAULT")).Replace("user.layout.", "user.layout.x").Replace("user.preset.", "user.preset.x")
                .Replace("TRANSFORM\n\t{\n", "TRANSFORM\n\t{\n\t\tposition = 0,0.1,0\n");
            host.Write("GameData/UniversalIVAEditor/UserPresets/Other.cfg", copy);
            // Selects each preset and saves after each, then returns to the original and lets five
            // frames pass before printing the part.
            string output = host.Run("flight examplePod 1", "ivaswitch", "ivaselect my-iva", "iva", "save", "ivaselect my-iva (2)", "save", "part", "ivaselect Original IVA", "frame 5", "part");
            // Each save section is cut at the next prompt, so it holds only the saved vessel text.
            string[] parts = HostSession.After(output, "part"), saves = HostSession.After(output, "save\n").Select(s => s.Substring(0, s.IndexOf("> "))).ToArray();
            Assert.Contains("*0 Original IVA [UIVA_BASE]", output);
            Assert.Contains("1 my-iva [UIVA_", output);
            Assert.Contains("2 my-iva (2) [UIVA_", output);
            Assert.Contains("selected my-iva; IVA=ExampleCabinSpace", output);
            Assert.Contains("UIVA_LayoutTransform local (0,0.1,0)", output);
            Assert.Contains("selected my-iva (2); IVA=ExampleCabinSpace", output);
            // Choosing the original restores its own internal with two props.
            Assert.Contains("selected Original IVA; IVA=ExamplePodSpace props=2", output);
            // The MAS audio present under the preset is gone once the original is restored.
            Assert.Contains("MASFlightComputer audio", parts[0].Substring(0, parts[0].IndexOf("> ")));
            Assert.DoesNotContain("MASFlightComputer audio", parts[1]);

            // A saved vessel whose choice was retitled keeps it; one whose choice was deleted falls back to the first.
            host.Write("a.cfg", saves[0]);
            host.Write("b.cfg", saves[1]);
            host.Write("GameData/UniversalIVAEditor/UserPresets/Other.cfg", copy.Replace("title = my-iva", "title = Renamed"));
            File.Delete(Path.Combine(host.Root, "GameData/UniversalIVAEditor/UserPresets/Active/examplePod.cfg"));
            // a.cfg's choice survives the retitle because choice keys come from part and file
            // path, not the title; b.cfg's preset file was deleted, so it falls back.
            string[] loads = HostSession.After(host.Run("load a.cfg 1", "ivaswitch", "load b.cfg 1", "ivaswitch"), "load");
            Assert.Contains("IVA=ExampleCabinSpace:\n  0 Original IVA [UIVA_BASE]\n *1 Renamed [UIVA_", loads[0]);
            Assert.Contains("Missing Reviva preset choice; restored first available IVA for examplePod", loads[1]);
            Assert.Contains("IVA=ExamplePodSpace:\n *0 Original IVA", loads[1]);
        }

        [Fact]
        public void RevivaChoicesKeysAndContent()
        {
            // Keys ignore case, path separators and the folders before UniversalIVAEditor, and
            // ignore the id for file paths; they differ by part, and by id for the path "memory".
            string a = RevivaChoices.Key("pod", "/x/GameData/UniversalIVAEditor/UserPresets/Mine/A.cfg", "id1");
            Assert.StartsWith(RevivaChoices.Prefix, a);
            Assert.Equal(a, RevivaChoices.Key("pod", @"C:\y\UniversalIVAEditor\UserPresets\mine\a.CFG", "id2"));
            Assert.NotEqual(a, RevivaChoices.Key("cabin", "/x/UniversalIVAEditor/UserPresets/Mine/A.cfg", "id1"));
            Assert.NotEqual(RevivaChoices.Key("pod", "memory", "id1"), RevivaChoices.Key("pod", "memory", "id2"));
            Assert.True(RevivaChoices.Owned(a));
            Assert.False(RevivaChoices.Owned("ExamplePodSpace"));
            // Content ignores title and both ids but depends on the internal, and it leaves the
            // snapshot's title unchanged.
            ConfigNode snapshot = Snapshot("Main", "ExamplePodSpace");
            string content = RevivaChoices.Content(snapshot);
            ConfigNode renamed = Snapshot("Other", "ExamplePodSpace");
            renamed.SetValue("id", "p2"); renamed.GetNode("UIVA_LAYOUT").SetValue("id", "l2");
            Assert.Equal(content, RevivaChoices.Content(renamed));
            Assert.NotEqual(content, RevivaChoices.Content(Snapshot("Main", "ExampleCabinSpace")));
            Assert.Equal("Main", snapshot.GetValue("title"));
        }

        /// <summary>
        /// Minimal preset with fixed ids p1 and l1, part pod, and a layout naming the internal.
        /// </summary>
        static ConfigNode Snapshot(string title, string internalName)
        {
            var node = new ConfigNode("UIVA_PRESET");
            node.AddValue("id", "p1"); node.AddValue("title", title); node.AddValue("part", "pod");
            ConfigNode layout = node.AddNode("UIVA_LAYOUT");
            layout.AddValue("id", "l1"); layout.AddValue("internal", internalName);
            return node;
        }

        [Fact]
        public void RevivaListTransactionCommitRollsBack()
        {
            var target = new List<string> { "a", "b" };
            int rolledBack = 0;
            // A successful commit replaces the contents of target.
            RevivaListTransaction.Commit(target, new List<string> { "c" }, () => { }, () => rolledBack++);
            Assert.Equal(new[] { "c" }, target);
            // An empty replacement throws FormatException before anything changes, and rollback is
            // not called; the count stays 0 until the next case.
            Assert.Throws<FormatException>(() => RevivaListTransaction.Commit(target, new List<string>(), () => { }, () => rolledBack++));
            Assert.Equal(new[] { "c" }, target);
            // A throwing apply step propagates, target keeps its old contents, and rollback runs
            // once.
            Assert.Throws<InvalidOperationException>(() => RevivaListTransaction.Commit(target, new List<string> { "d", "e" }, () => throw new InvalidOperationException(), () => rolledBack++));
            Assert.Equal(new[] { "c" }, target);
            Assert.Equal(1, rolledBack);
            // Committing a list onto itself keeps its contents.
            RevivaListTransaction.Commit(target, target, () => { }, () => rolledBack++);
            Assert.Equal(new[] { "c" }, target);
        }
    }
}
