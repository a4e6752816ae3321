/*
 * Tests the checks that run before a saved layout is used in flight. They cover snapshot
 * validation and matching and reconciling against source internals changed by FreeIva patches.
 * They also cover predicting those patches from rule files, preflight and rebinding against the
 * loaded game, and the per-part integration log. Source builds a small internal S with one seat
 * and props A and B, and Edit adds a stamped PROP_EDIT for one of its props. Most failures throw
 * FormatException, whose message Fails or the local helpers return.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    [Collection("Game")]
    public class FlightRulesTests
    {
        /// <summary>
        /// Node order is MODULE, PROP A, PROP B, so prop index 1 is B.
        /// </summary>
        static ConfigNode Source() => Game.Node("INTERNAL { name = S\n MODULE { name = InternalSeat\n }\n PROP { name = A\n }\n PROP { name = B\n position = 1,0,0\n }\n }");
        /// <summary>
        /// Stamps the edit with identity data for the chosen source prop, which lets later checks
        /// find the prop when its index is stale.
        /// </summary>
        static ConfigNode Edit(ConfigNode layout, ConfigNode source, int index)
        {
            var e = layout.AddNode("PROP_EDIT"); e.AddValue("name", source.GetNodes("PROP")[index].GetValue("name")); e.AddValue("index", index); e.AddValue("path", "1");
            FreeIvaCompatibility.StampEdit(e, source, index); return e;
        }
        /// <summary>
        /// Accepts FormatException or any subclass and returns its message.
        /// </summary>
        static string Fails(Action action) => Assert.ThrowsAny<FormatException>(action).Message;

        [Fact]
        public void ValidateSnapshotBranches()
        {
            ConfigNode source = Source(), snapshot = EditSession.New("p", source); Edit(snapshot.GetNode("UIVA_LAYOUT"), source, 1);
            // Validates a copy, so each case starts from the untouched snapshot. The predicate
            // reports every prop except Gone as available, and capacity and require are passed
            // straight through.
            string V(Action<ConfigNode> change, int capacity = 1, bool require = true)
            {
                var s = Configuration.Copy(snapshot); change(s.GetNode("UIVA_LAYOUT"));
                try { Configuration.ValidateSnapshot(s, source, n => n != "Gone", capacity, require); return "ok"; } catch (FormatException e) { return e.Message; }
            }
            Action<ConfigNode> Add(params string[] texts) => l => { foreach (string text in texts) l.AddNode(Game.Node(text)); };
            Action<ConfigNode> E(Action<ConfigNode> change) => l => change(l.GetNode("PROP_EDIT"));
            Assert.Equal("ok", V(l => { }));
            // S has one seat, so a capacity of 2 needs a seat map.
            Assert.Equal("Not enough seats; add a complete seat map", V(l => { }, 2));
            Assert.Equal("Unsupported preset format; version 2 required", V(l => l.SetValue("version", "3")));
            Assert.Equal("Duplicate edited source placement", V(l => l.AddNode(Configuration.Copy(l.GetNode("PROP_EDIT")))));
            // Renaming B's edit to A breaks the name check for source index 1.
            Assert.Equal("Source prop name changed: A", V(E(e => e.SetValue("name", "A"))));
            // A wrong index still passes while the stamped identity finds B; without the stamp it
            // fails.
            Assert.Equal("ok", V(E(e => e.SetValue("index", "5"))));
            Assert.Equal("Source prop identity mismatch: B", V(E(e => { e.SetValue("index", "5"); e.RemoveValues("sourceIdentity"); })));
            Assert.Equal("Invalid delete flag", V(E(e => e.AddValue("delete", "yes"))));
            // An edit flagged freeIvaMissing is accepted even with an index that exists in no
            // source.
            Assert.Equal("ok", V(E(e => { e.SetValue("index", "9"); e.AddValue("freeIvaMissing", "true"); })));
            Assert.Equal("Duplicate prop ID", V(Add("PROP_ADD { id = x\n name = A\n }", "PROP_ADD { id = x\n name = B\n }")));
            Assert.Equal("Missing prop: Gone", V(Add("PROP_ADD { id = x\n name = Gone\n }")));
            // freeIvaOptional lets an added prop be missing from the game.
            Assert.Equal("ok", V(Add("PROP_ADD { id = x\n name = Gone\n freeIvaOptional = true\n }")));
            var seats = Add("SEAT { slot = 0\n transform = a\n }", "SEAT { slot = 2\n transform = b\n viewRotation = 0,1,0,0\n }");
            // For two crew, slot 2 is out of range; with require false the same map passes, and
            // for three crew slot 1 is missing.
            Assert.Equal("Invalid or duplicate seat slot", V(seats, 2));
            Assert.Equal("ok", V(seats, 2, false));
            Assert.Equal("Seat overrides must define every crew slot", V(seats, 3));
            Assert.Equal("Invalid or duplicate seat slot", V(Add("SEAT { slot = 0\n transform = a\n }", "SEAT { slot = 0\n transform = b\n }"), 2));
            // Replacing all three stored signatures with a value unrelated to S makes the source
            // look changed beyond FreeIva metadata.
            Assert.StartsWith("Source IVA changed beyond FreeIva metadata", V(l => { foreach (var k in new[] { "sourceSignature", "freeIvaBaselineSignature", "portableSourceSignature" }) l.SetValue(k, new string('0', 64)); }));
        }

        [Fact]
        public void FreeIvaReconcileAndMatches()
        {
            ConfigNode source = Source(), layout = EditSession.New("p", source).GetNode("UIVA_LAYOUT"); Edit(layout, source, 1);
            ConfigNode free = Configuration.Copy(source);
            // The hatch prop is inserted at node position 1, ahead of A, so B moves from prop
            // index 1 to 2; the module is appended.
            free.nodes.Insert(1, Game.Node("PROP { name = FreeIva_Hatch\n }")); free.AddNode(Game.Node("MODULE { name = InternalModuleFreeIva\n }"));
            // Matches tolerates these additions, and Reconcile rewrites the stale index to 2.
            Assert.True(FreeIvaCompatibility.Matches(layout, free));
            var reconciled = Configuration.Copy(layout); FreeIvaCompatibility.Reconcile(reconciled, free);
            Assert.Equal("2", reconciled.GetNode("PROP_EDIT").GetValue("index"));
            // Baseline strips the additions and gives back S's signature.
            Assert.Equal(Configuration.Signature(source), Configuration.Signature(FreeIvaCompatibility.Baseline(free)));

            ConfigNode moved = Configuration.Copy(source); moved.GetNodes("PROP")[1].SetValue("position", "2,0,0");
            // A moved prop, or a portable signature that is not hex, makes Matches fail.
            Assert.False(FreeIvaCompatibility.Matches(layout, moved));
            var badHex = Configuration.Copy(layout); badHex.SetValue("portableSourceSignature", "xyz");
            Assert.False(FreeIvaCompatibility.Matches(badHex, source));

            ConfigNode gone = Configuration.Copy(source); gone.RemoveNode(gone.GetNodes("PROP")[1]);
            // Pointing sourceSignature at the source without B, and dropping the portable
            // signature, leaves the edit with no prop to bind.
            var stale = Configuration.Copy(layout); stale.SetValue("sourceSignature", Configuration.Signature(gone)); stale.RemoveValues("portableSourceSignature");
            Assert.StartsWith("Ambiguous source prop after FreeIVA change", Fails(() => FreeIvaCompatibility.Reconcile(Configuration.Copy(stale), gone)));
            // Once the edit is marked freeIvaOptional, Reconcile flags it freeIvaMissing instead
            // of throwing.
            stale.GetNode("PROP_EDIT").AddValue("freeIvaOptional", "true"); FreeIvaCompatibility.Reconcile(stale, gone);
            Assert.Equal("true", stale.GetNode("PROP_EDIT").GetValue("freeIvaMissing"));
            // S has only one prop named B, and occurrence 1 is rejected.
            var occurrence = Configuration.Copy(layout); occurrence.GetNode("PROP_EDIT").SetValue("sourceOccurrence", "1");
            Assert.Equal("Invalid source occurrence", Fails(() => FreeIvaCompatibility.Reconcile(occurrence, source)));
        }

        [Fact]
        public void FreeIvaPatchRulesPredict()
        {
            // A unique temp file keeps separate runs from sharing rule text.
            string file = Path.Combine(Path.GetTempPath(), "uiva-rules-" + Guid.NewGuid().ToString("N") + ".cfg");
            // The first rule's internal pattern covers S and patches values, props and the seat
            // module. The second selects by model and applies to neither S nor U.
            File.WriteAllText(file, "UIVA_FREEIVA_RULE { internal = S|T*\n @INTERNAL[S] { @tags = cabin\n %scale = 2\n !gone = y\n"
                + " @PROP[A] { @position = 0,1,0\n }\n !PROP[B] { }\n PROP { name = FreeIva_Rail\n }\n @MODULE[InternalSeat] { FreeIva_SeatBelt = FreeIva/Props/Harness_5pt\n }\n MODULE { name = InternalModuleFreeIva\n }\n }\n }\n"
                + "UIVA_FREEIVA_RULE { model = Other/*\n @INTERNAL[X] { PROP { name = Z\n }\n }\n }");
            try
            {
                FreeIvaPatchRules.Load(file);
                ConfigNode source = Source(); source.AddValue("tags", "old");
                // Predict yields two results for S: the patched internal and a version with the
                // seat belt added.
                var predicted = FreeIvaPatchRules.Predict(source).ToArray();
                Assert.Equal(2, predicted.Length);
                ConfigNode result = predicted[0], belted = predicted[1];
                Assert.Equal("cabin", result.GetValue("tags"));
                Assert.Equal("2", result.GetValue("scale"));
                Assert.False(result.HasValue("gone"));
                // B is deleted and FreeIva_Rail appended after A.
                Assert.Equal(new[] { "A", "FreeIva_Rail" }, result.GetNodes("PROP").Select(p => p.GetValue("name")));
                Assert.Equal("0,1,0", result.GetNodes("PROP")[0].GetValue("position"));
                // AddedProps counts one added prop, the rail.
                Assert.Equal(1, FreeIvaPatchRules.AddedProps(source).Values.Sum());
                // The belted version sets releaseButtonIndex 0 and names SeatBelt_0 as the child
                // to reparent.
                Assert.Equal("0", belted.GetValue("releaseButtonIndex"));
                Assert.Equal("SeatBelt_0", belted.GetNodes("MODULE").Single(m => m.GetValue("name") == "InternalModuleFreeIva").GetNode("Reparent").GetValue("childTransformName"));
                ConfigNode other = Source(); other.SetValue("name", "U");
                // Renamed to U, the internal matches no rule.
                Assert.Empty(FreeIvaPatchRules.Predict(other));
            }
            finally { FreeIvaPatchRules.Load(file + ".none"); File.Delete(file); }
        }

        [Fact]
        public void PreflightAndRebindAgainstTheGame()
        {
            // Runs against the shared game, using exampleCabin and the library internal
            // ExampleCabinSpace.
            Part part = Game.Part("exampleCabin");
            ConfigNode source = PresetStore.Library.Internals["ExampleCabinSpace"];
            var session = new EditSession(EditSession.New("exampleCabin", source));
            // ExampleGauge is source prop index 2 with path 3; both agree with the loaded internal
            // until a case changes them.
            session.Layout.AddNode(Game.Node("PROP_EDIT { name = ExampleGauge\n index = 2\n path = 3\n }"));
            // Preflights a copy of the session data with one change applied.
            Func<Action<ConfigNode>, string> preflight = change =>
            {
                var s = Configuration.Copy(session.Data); change(s.GetNode("UIVA_LAYOUT"));
                try { LayoutEngine.Preflight(s, PresetStore.Library); return "ok"; } catch (FormatException e) { return e.Message; }
            };
            Assert.Equal("ok", preflight(l => { }));
            Assert.Equal("Prop hierarchy mismatch: ExampleGauge", preflight(l => l.GetNode("PROP_EDIT").SetValue("path", "1")));
            Assert.Equal("Source prop identity mismatch: ExampleGauge", preflight(l => l.GetNode("PROP_EDIT").SetValue("index", "7")));
            Assert.Equal("Prop prefab is unavailable: Nope", preflight(l => l.AddNode(Game.Node("PROP_ADD { name = Nope\n }"))));
            // FreeIva_Nope passes although Nope fails, so the FreeIva_ prefix skips the prefab
            // check.
            Assert.Equal("ok", preflight(l => l.AddNode(Game.Node("PROP_ADD { name = FreeIva_Nope\n }"))));
            // A prop the game loaded but the catalog lacks fails before Apply changes the model.
            ConfigNode gauge = PresetStore.Library.Props["ExampleGauge"]; PresetStore.Library.Props.Remove("ExampleGauge");
            try { Assert.Equal("Missing prop: ExampleGauge", preflight(l => l.AddNode(Game.Node("PROP_ADD { name = ExampleGauge\n }")))); }
            finally { PresetStore.Library.Props["ExampleGauge"] = gauge; }
            Assert.Equal("Internal prefab is unavailable", preflight(l => l.SetValue("internal", "Nowhere")));

            // The template is the loaded internal prefab; the instance below is built from a
            // config naming it.
            InternalModel template = PartLoader.GetInternalPart("ExampleCabinSpace");
            var config = new ConfigNode("INTERNAL"); config.AddValue("name", "ExampleCabinSpace");
            InternalModel model = part.AddInternalPart(config);
            // Clearing both lists makes RebindInstance rebuild them from the template.
            model.props.Clear(); model.seats.Clear();
            LayoutEngine.RebindInstance(model, template, PresetStore.Library);
            // props also holds the model itself, so it is filtered out; names, IDs, seats and the
            // config signature all match the template.
            Assert.Equal(new[] { "ExampleSwitch", "ExampleSwitch", "ExampleGauge" }, model.props.Where(p => p != model).Select(p => p.propName));
            Assert.Equal(template.props.Select(p => p.propID), model.props.Where(p => p != model).Select(p => p.propID));
            Assert.Equal(new[] { "SeatLeft", "SeatRight" }, model.seats.Select(s => s.seatTransformName));
            Assert.Equal(Configuration.Signature(template.internalConfig), Configuration.Signature(model.internalConfig));

            InternalModel broken = part.AddInternalPart(config);
            // Destroying the last prop's object changes the instance hierarchy, so rebinding
            // throws.
            UnityEngine.Object.DestroyImmediate(broken.props.Last().gameObject);
            Assert.StartsWith("Internal hierarchy changed", Fails(() => LayoutEngine.RebindInstance(broken, template, PresetStore.Library)));
        }

        [Fact]
        public void IntegrationStateCapsAndPersistence()
        {
            // make builds a bare Part whose partInfo carries its name, which is all
            // IntegrationState needs here.
            Func<string, Part> make = name => { var p = new GameObject(name).AddComponent<Part>(); p.partInfo = new AvailablePart { name = name }; return p; };
            Part part = make("cap0");
            // 2049 reports, k0 to k2048, exceed the 2048-row cap, so the oldest row, k0, is
            // dropped.
            for (int i = 0; i <= 2048; i++) IntegrationState.Report(part, "k" + i, "s", "d");
            var rows = part.GetComponent<IntegrationState>().Rows.ToArray();
            Assert.Equal(2048, rows.Length);
            Assert.DoesNotContain("k0 | s | d", rows);
            Assert.Contains("k2048 | s | d", rows);
            // A repeated key shows its new status in Last.
            IntegrationState.Report(part, "k5", "changed", "d");
            Assert.Contains("k5 | changed | d", IntegrationState.Last("cap0"));
            // Nine parts have now reported; cap0, the first, is no longer remembered, while cap1
            // keeps its row.
            for (int i = 1; i <= 8; i++) IntegrationState.Report(make("cap" + i), "k", "s", "d");
            Assert.Empty(IntegrationState.Last("cap0"));
            Assert.Equal(new[] { "k | s | d" }, IntegrationState.Last("cap1"));
            // Owns is false without a RuntimeState, true once one has a Snapshot, and false again
            // after Failed is set.
            Assert.False(IntegrationState.Owns(part));
            var state = part.gameObject.AddComponent<RuntimeState>(); state.Snapshot = new ConfigNode();
            Assert.True(IntegrationState.Owns(part));
            state.Failed = true;
            Assert.False(IntegrationState.Owns(part));
        }
    }
}
