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
        static ConfigNode Node(string text) => ConfigNode.Parse(text).nodes[0];
        static ConfigNode Source() => Node("INTERNAL { name = S\n MODULE { name = InternalSeat\n }\n PROP { name = A\n }\n PROP { name = B\n position = 1,0,0\n }\n }");
        static ConfigNode Edit(ConfigNode layout, ConfigNode source, int index)
        {
            var e = layout.AddNode("PROP_EDIT"); e.AddValue("name", source.GetNodes("PROP")[index].GetValue("name")); e.AddValue("index", index); e.AddValue("path", "1");
            FreeIvaCompatibility.StampEdit(e, source, index); return e;
        }
        static string Fails(Action action) => Assert.ThrowsAny<FormatException>(action).Message;

        [Fact]
        public void ValidateSnapshotBranches()
        {
            ConfigNode source = Source();
            Func<ConfigNode, Action<ConfigNode>, int, bool, string> check = (snap, change, capacity, require) =>
            {
                var s = Configuration.Copy(snap); change(s.GetNode("UIVA_LAYOUT"));
                try { Configuration.ValidateSnapshot(s, source, n => n != "Gone", capacity, require); return "ok"; } catch (FormatException e) { return e.Message; }
            };
            var snapshot = EditSession.New("p", source); Edit(snapshot.GetNode("UIVA_LAYOUT"), source, 1);
            Assert.Equal("ok", check(snapshot, l => { }, 1, true));
            Assert.Equal("Not enough seats; add a complete seat map", check(snapshot, l => { }, 2, true));
            Assert.Equal("Unsupported preset format; version 2 required", check(snapshot, l => l.SetValue("version", "3"), 1, true));
            Assert.Equal("Duplicate edited source placement", check(snapshot, l => l.AddNode(Configuration.Copy(l.GetNode("PROP_EDIT"))), 1, true));
            Assert.Equal("Source prop name changed: A", check(snapshot, l => l.GetNode("PROP_EDIT").SetValue("name", "A"), 1, true));
            Assert.Equal("ok", check(snapshot, l => l.GetNode("PROP_EDIT").SetValue("index", "5"), 1, true));
            Assert.Equal("Source prop identity mismatch: B", check(snapshot, l => { var e = l.GetNode("PROP_EDIT"); e.SetValue("index", "5"); e.RemoveValues("sourceIdentity"); }, 1, true));
            Assert.Equal("Invalid delete flag", check(snapshot, l => l.GetNode("PROP_EDIT").AddValue("delete", "yes"), 1, true));
            Assert.Equal("ok", check(snapshot, l => { var e = l.GetNode("PROP_EDIT"); e.SetValue("index", "9"); e.AddValue("freeIvaMissing", "true"); }, 1, true));
            Assert.Equal("Scale must be positive", check(snapshot, l => l.GetNode("PROP_EDIT").AddValue("scale", "1,0,1"), 1, true));
            Func<string, Action<ConfigNode>> add = text => l => l.AddNode(Node(text));
            Assert.Equal("Duplicate prop ID", check(snapshot, l => { add("PROP_ADD { id = x\n name = A\n }")(l); add("PROP_ADD { id = x\n name = B\n }")(l); }, 1, true));
            Assert.Equal("Missing prop: Gone", check(snapshot, add("PROP_ADD { id = x\n name = Gone\n }"), 1, true));
            Assert.Equal("ok", check(snapshot, add("PROP_ADD { id = x\n name = Gone\n freeIvaOptional = true\n }"), 1, true));
            Assert.Equal("ok", check(snapshot, add("PROP_ADD { id = x\n name = B\n cloneIndex = 1\n }"), 1, true));
            Action<ConfigNode> seats = l => { add("SEAT { slot = 0\n transform = a\n }")(l); add("SEAT { slot = 2\n transform = b\n viewRotation = 0,1,0,0\n }")(l); };
            Assert.Equal("Invalid or duplicate seat slot", check(snapshot, seats, 2, true));
            Assert.Equal("ok", check(snapshot, seats, 2, false));
            Assert.Equal("Seat overrides must define every crew slot", check(snapshot, seats, 3, true));
            Assert.Equal("Invalid or duplicate seat slot", check(snapshot, l => { add("SEAT { slot = 0\n transform = a\n }")(l); add("SEAT { slot = 0\n transform = b\n }")(l); }, 2, true));
            Assert.Equal("Zero quaternion", check(snapshot, add("SEAT { slot = 0\n transform = a\n viewRotation = 0,0,0,0\n }"), 1, true));
            Assert.StartsWith("Source IVA changed beyond FreeIva metadata", check(snapshot, l => { foreach (var k in new[] { "sourceSignature", "freeIvaBaselineSignature", "portableSourceSignature" }) l.SetValue(k, new string('0', 64)); }, 1, true));
        }

        [Fact]
        public void FreeIvaReconcileAndMatches()
        {
            ConfigNode source = Source(), layout = EditSession.New("p", source).GetNode("UIVA_LAYOUT"); Edit(layout, source, 1);
            ConfigNode free = Configuration.Copy(source);
            free.nodes.Insert(1, Node("PROP { name = FreeIva_Hatch\n }")); free.AddNode(Node("MODULE { name = InternalModuleFreeIva\n }"));
            Assert.True(FreeIvaCompatibility.Matches(layout, free));
            var reconciled = Configuration.Copy(layout); FreeIvaCompatibility.Reconcile(reconciled, free);
            Assert.Equal("2", reconciled.GetNode("PROP_EDIT").GetValue("index"));
            Assert.Equal(Configuration.Signature(FreeIvaCompatibility.Baseline(free)), reconciled.GetValue("portableSourceSignature"));
            Assert.Equal(Configuration.Signature(source), Configuration.Signature(FreeIvaCompatibility.Baseline(free)));

            ConfigNode moved = Configuration.Copy(source); moved.GetNodes("PROP")[1].SetValue("position", "2,0,0");
            Assert.False(FreeIvaCompatibility.Matches(layout, moved));
            var badHex = Configuration.Copy(layout); badHex.SetValue("portableSourceSignature", "xyz");
            Assert.False(FreeIvaCompatibility.Matches(badHex, source));

            // The edited prop B is gone: fatal for a plain prop, only marked missing for a FreeIVA one.
            ConfigNode gone = Configuration.Copy(source); gone.RemoveNode(gone.GetNodes("PROP")[1]);
            var stale = Configuration.Copy(layout); stale.SetValue("sourceSignature", Configuration.Signature(gone)); stale.RemoveValues("portableSourceSignature");
            Assert.StartsWith("Ambiguous source prop after FreeIVA change", Fails(() => FreeIvaCompatibility.Reconcile(Configuration.Copy(stale), gone)));
            stale.GetNode("PROP_EDIT").AddValue("freeIvaOptional", "true"); FreeIvaCompatibility.Reconcile(stale, gone);
            Assert.Equal("true", stale.GetNode("PROP_EDIT").GetValue("freeIvaMissing"));
            var occurrence = Configuration.Copy(layout); occurrence.GetNode("PROP_EDIT").SetValue("sourceOccurrence", "1");
            Assert.Equal("Invalid source occurrence", Fails(() => FreeIvaCompatibility.Reconcile(occurrence, source)));
        }

        [Fact]
        public void FreeIvaPatchRulesPredict()
        {
            string file = Path.Combine(Path.GetTempPath(), "uiva-rules-" + Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(file, "UIVA_FREEIVA_RULE { internal = S|T*\n @INTERNAL[S] { @tags = cabin\n %scale = 2\n note = x\n !gone = y\n"
                + " @PROP[A] { @position = 0,1,0\n }\n !PROP[B] { }\n PROP { name = FreeIva_Rail\n }\n @MODULE[InternalSeat] { FreeIva_SeatBelt = FreeIva/Props/Harness_5pt\n }\n MODULE { name = InternalModuleFreeIva\n }\n }\n }\n"
                + "UIVA_FREEIVA_RULE { model = Other/*\n @INTERNAL[X] { PROP { name = Z\n }\n }\n }");
            try
            {
                FreeIvaPatchRules.Load(file);
                ConfigNode source = Source(); source.AddValue("tags", "old");
                var predicted = FreeIvaPatchRules.Predict(source).ToArray();
                Assert.Equal(2, predicted.Length);
                ConfigNode result = predicted[0];
                Assert.Equal("cabin", result.GetValue("tags"));
                Assert.Equal("2", result.GetValue("scale"));
                Assert.Equal("x", result.GetValue("note"));
                Assert.False(result.HasValue("gone"));
                Assert.Equal(new[] { "A", "FreeIva_Rail" }, result.GetNodes("PROP").Select(p => p.GetValue("name")));
                Assert.Equal("0,1,0", result.GetNodes("PROP")[0].GetValue("position"));
                Assert.Equal(1, FreeIvaPatchRules.AddedProps(source).Values.Sum());
                ConfigNode belted = predicted[1];
                Assert.Equal("0", belted.GetValue("releaseButtonIndex"));
                Assert.Equal("FreeIva/Sounds/BuckleButton", belted.GetNodes("MODULE").Single(m => m.GetValue("name") == "PropBuckleButton").GetValue("soundName"));
                Assert.Equal("SeatBelt_0", belted.GetNodes("MODULE").Single(m => m.GetValue("name") == "InternalModuleFreeIva").GetNode("Reparent").GetValue("childTransformName"));
                ConfigNode other = Source(); other.SetValue("name", "U");
                Assert.Empty(FreeIvaPatchRules.Predict(other));
            }
            finally { FreeIvaPatchRules.Load(file + ".none"); File.Delete(file); }
        }

        [Fact]
        public void PreflightAndRebindAgainstTheGame()
        {
            Part part = Game.Part("exampleCabin");
            ConfigNode source = PresetStore.Library.Internals["ExampleCabinSpace"];
            var session = new EditSession(EditSession.New("exampleCabin", source));
            var edit = session.Layout.AddNode("PROP_EDIT"); edit.AddValue("name", "ExampleGauge"); edit.AddValue("index", 2); edit.AddValue("path", "3");
            Func<Action<ConfigNode>, string> preflight = change =>
            {
                var s = Configuration.Copy(session.Data); change(s.GetNode("UIVA_LAYOUT"));
                try { LayoutEngine.Preflight(s, PresetStore.Library); return "ok"; } catch (FormatException e) { return e.Message; }
            };
            Assert.Equal("ok", preflight(l => { }));
            Assert.Equal("Prop hierarchy mismatch: ExampleGauge", preflight(l => l.GetNode("PROP_EDIT").SetValue("path", "1")));
            Assert.Equal("Source prop identity mismatch: ExampleGauge", preflight(l => l.GetNode("PROP_EDIT").SetValue("index", "7")));
            Assert.Equal("ok", preflight(l => l.GetNode("PROP_EDIT").AddValue("freeIvaMissing", "true")));
            Assert.Equal("Prop prefab is unavailable: Nope", preflight(l => l.AddNode(Node("PROP_ADD { name = Nope\n }"))));
            Assert.Equal("ok", preflight(l => l.AddNode(Node("PROP_ADD { name = FreeIva_Nope\n }"))));
            Assert.Equal("Source prop identity mismatch: ExampleGauge", preflight(l => l.AddNode(Node("PROP_ADD { name = ExampleGauge\n cloneIndex = 9\n }"))));
            Assert.Equal("Internal prefab is unavailable", preflight(l => l.SetValue("internal", "Nowhere")));

            InternalModel template = PartLoader.GetInternalPart("ExampleCabinSpace");
            var config = new ConfigNode("INTERNAL"); config.AddValue("name", "ExampleCabinSpace");
            InternalModel model = part.AddInternalPart(config);
            model.props.Clear(); model.seats.Clear();
            LayoutEngine.RebindInstance(model, template, PresetStore.Library);
            Assert.Equal(new[] { "ExampleSwitch", "ExampleSwitch", "ExampleGauge" }, model.props.Where(p => p != model).Select(p => p.propName));
            Assert.Equal(template.props.Select(p => p.propID), model.props.Where(p => p != model).Select(p => p.propID));
            Assert.All(model.props, p => Assert.Same(model, p.internalModel));
            Assert.Equal(new[] { "SeatLeft", "SeatRight" }, model.seats.Select(s => s.seatTransformName));
            Assert.Equal(Configuration.Signature(template.internalConfig), Configuration.Signature(model.internalConfig));

            InternalModel broken = part.AddInternalPart(config);
            UnityEngine.Object.DestroyImmediate(broken.props.Last().gameObject);
            Assert.StartsWith("Internal hierarchy changed", Fails(() => LayoutEngine.RebindInstance(broken, template, PresetStore.Library)));
        }

        [Fact]
        public void IntegrationStateCapsAndPersistence()
        {
            Func<string, Part> make = name => { var p = new GameObject(name).AddComponent<Part>(); p.partInfo = new AvailablePart { name = name }; return p; };
            Part part = make("cap0");
            for (int i = 0; i <= 2048; i++) IntegrationState.Report(part, "k" + i, "s", "d");
            var rows = part.GetComponent<IntegrationState>().Rows.ToArray();
            Assert.Equal(2048, rows.Length);
            Assert.DoesNotContain("k0 | s | d", rows);
            Assert.Contains("k2048 | s | d", rows);
            IntegrationState.Report(part, "k5", "changed", "d");
            Assert.Contains("k5 | changed | d", IntegrationState.Last("cap0"));
            for (int i = 1; i <= 8; i++) IntegrationState.Report(make("cap" + i), "k", "s", "d");
            Assert.Empty(IntegrationState.Last("cap0"));
            Assert.Equal(new[] { "k | s | d" }, IntegrationState.Last("cap1"));
            Assert.False(IntegrationState.Owns(part));
            var state = part.gameObject.AddComponent<RuntimeState>(); state.Snapshot = new ConfigNode();
            Assert.True(IntegrationState.Owns(part));
            state.Failed = true;
            Assert.False(IntegrationState.Owns(part));

            string[] names = { "A", "B", "C", "D" };
            Assert.Equal(new[] { 3, 1 }, IntegrationPersistence.TransientIndices(names, names, new[] { false, true, false, true }));
            Assert.Empty(IntegrationPersistence.TransientIndices(names, new[] { "A", "B", "D", "C" }, new[] { true, true, true, true }));
            Assert.Empty(IntegrationPersistence.TransientIndices(names, names, new[] { true }));
        }
    }
}
