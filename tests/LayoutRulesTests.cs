/*
 * Unit tests of the layout parts below the UI: pairing loaded props with source props by name and
 * order, paths into an internal's transform tree, delta transforms that keep a prop's world pose,
 * a full Apply on a freshly built internal, and the undo history of an edit session. They rely on
 * the shared game state and the PresetStore library, which is why they share the Game collection
 * with other tests that touch the engine.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    /// <summary>
    /// xUnit does not run tests of one collection in parallel, so the shared game state is used by
    /// one test at a time.
    /// </summary>
    [Collection("Game")]
    public class LayoutRulesTests
    {
        /// <summary>
        /// Compares within 1e-4 to absorb float rounding from transform math; the message shows
        /// both vectors.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, expected + " != " + actual);

        [Fact]
        public void PropMappingPairsByNameOrderAndRefusesMismatches()
        {
            var names = new System.Collections.Generic.HashSet<string> { "Button", "Light" };
            PropMapping.Candidate C(string field, string obj, string path) => new PropMapping.Candidate { FieldName = field, ObjectName = obj, Path = path };
            // names is the set of known prop names. A null field name falls back to the object
            // name minus its clone suffix, a field name wins over an unknown object name such as
            // mesh, and a field name that contradicts a known object name gives null.
            Assert.Equal("Button", PropMapping.Identity(C(null, "Button (Clone)", ""), names));
            Assert.Equal("Light", PropMapping.Identity(C("Light", "mesh", ""), names));
            Assert.Null(PropMapping.Identity(C("Light", "Button", ""), names));
            // Worked case: the two Buttons pair in order (0→0, 2→2) and Light pairs 1→1 although
            // its object is x. Gauge has no candidate, and Knob, absent from the source, gives no
            // warning. The two Dial candidates share path 4 and stay unpaired although their
            // counts agree.
            var result = PropMapping.Resolve(new[] { "Button", "Light", "Button", "Gauge", "Dial", "Dial" },
                new[] { C("Button", "Button", "0"), C("Light", "x", "1"), C("Button", "Button(Clone)", "2"), C("Knob", "Knob", "3"),
                    C("Dial", "Dial", "4"), C("Dial", "Dial", "4") });
            // Matches maps a source index to a candidate index.
            Assert.Equal(new[] { 0, 1, 2 }, result.Matches.OrderBy(p => p.Key).Select(p => p.Key));
            Assert.Equal(new[] { 0, 1, 2 }, result.Matches.OrderBy(p => p.Key).Select(p => p.Value));
            Assert.Equal(new[] { "Gauge: source=1, loaded=0; original geometry retained, individual editing unavailable",
                "Dial: source=2, loaded=2; original geometry retained, individual editing unavailable" }, result.Warnings);
        }

        [Fact]
        public void BindingsPathsAndDeltaKeepTheWorldPose()
        {
            // The read is kept only for its side effect of setting up the game before PartLoader
            // is used.
            _ = Game.Root;
            InternalModel prefab = PartLoader.GetInternalPart("ExampleCabinSpace");
            var bindings = LayoutEngine.Bindings(prefab, PresetStore.Library.Internals["ExampleCabinSpace"]);
            Assert.Equal(new[] { "ExampleSwitch", "ExampleSwitch", "ExampleGauge" }, bindings.Select(b => b.Name));
            Assert.Equal(new[] { 0, 1, 2 }, bindings.Select(b => b.Index));
            foreach (var b in bindings) Assert.Same(b.Prop.transform, LayoutEngine.At(prefab.transform, b.Path));
            Near(new Vector3(.3f, .2f, .4f), bindings[1].Prop.transform.localPosition);
            // The root's path to itself is empty. A path with a missing child index, or a
            // transform outside the root, throws FormatException.
            Assert.Equal("", LayoutEngine.Path(prefab.transform, prefab.transform));
            Assert.Throws<FormatException>(() => LayoutEngine.At(prefab.transform, "0/99"));
            Assert.Throws<FormatException>(() => LayoutEngine.Path(prefab.transform, new GameObject("outside").transform));

            // Hand-built pose: target at local (1,0,0) under a parent at (0,1,0), turned 90° about
            // y and scaled by 2.
            var parent = new GameObject("parent").transform;
            parent.position = new Vector3(0, 1, 0);
            var target = new GameObject("target").transform;
            target.SetParent(parent, false);
            target.localPosition = new Vector3(1, 0, 0); target.localRotation = Quaternion.Euler(0, 90, 0); target.localScale = Vector3.one * 2;
            var change = new ConfigNode("PROP_EDIT");
            // Inserting the delta must keep the world pose: the target stays at (1,1,0), and its
            // forward, turned to +x and doubled, lands at (3,1,0).
            Transform delta = LayoutEngine.Delta(target, change);
            Near(new Vector3(1, 1, 0), target.position);
            Near(new Vector3(3, 1, 0), target.TransformPoint(Vector3.forward));
            EditSession.SetVector(change, "position", new Vector3(0, 0, .5f));
            Configuration.ApplyTransform(delta, change);
            // The offset is in the prop's own frame: +z turned 90° about y and scaled by 2 is +x 1.
            Near(new Vector3(2, 1, 0), target.position);
            // The delta sits under a transform named UIVA_Baseline.
            Assert.Equal("UIVA_Baseline", delta.parent.name);
            UnityEngine.Object.DestroyImmediate(parent.gameObject);
        }

        /// <summary>
        /// Builds one session with every kind of edit and checks Apply on a fresh internal, then
        /// shows that a bad prop index or an unknown version refuses to apply.
        /// </summary>
        [Fact]
        public void ApplyMovesHidesAddsClonesAndRebuildsSeats()
        {
            Part part = Game.Part("exampleCabin");
            Catalog catalog = PresetStore.Library;
            ConfigNode source = catalog.Internals["ExampleCabinSpace"];
            var session = new EditSession(EditSession.New("exampleCabin", source));
            var bindings = LayoutEngine.Bindings(PartLoader.GetInternalPart("ExampleCabinSpace"), source);
            // An edit for an existing prop needs its binding path and must be added to the layout
            // by the caller.
            ConfigNode Edit(int index)
            {
                ConfigNode edit = session.ExistingProp(index, source);
                edit.AddValue("path", bindings[index].Path);
                session.Layout.AddNode(edit);
                return edit;
            }
            // Prop 0 is deleted, prop 1 raised 0.1, a light added at y 1, and gauge 2 cloned with
            // a 0.2 x offset.
            Edit(0).AddValue("delete", "true");
            EditSession.SetVector(Edit(1), "position", new Vector3(0, .1f, 0));
            EditSession.SetVector(session.AddProp("ExampleLight"), "position", new Vector3(0, 1, 0));
            ConfigNode clone = session.AddProp("ExampleGauge");
            clone.AddValue("cloneIndex", 2);
            EditSession.SetVector(clone, "position", new Vector3(.2f, 0, 0));
            // Seats are added as slot 1 then slot 0; the assertion below shows that Apply lists
            // them by slot. Each seat's position x and eye offset y equal its slot number.
            foreach (int slot in new[] { 1, 0 })
            {
                ConfigNode seat = session.Layout.AddNode("SEAT");
                seat.AddValue("slot", slot);
                EditSession.SetVector(seat, "position", new Vector3(slot, 0, 0));
                EditSession.SetVector(seat, "eyeOffset", new Vector3(0, slot, 0));
            }
            // Shifting the whole layout 5 along z moves every prop and seat checked below.
            EditSession.SetVector(session.Data.GetNode("TRANSFORM"), "position", new Vector3(0, 0, 5));

            InternalModel model = part.AddInternalPart(part.partInfo.internalConfig);
            // Copied before Apply, because Apply adds props to model.props.
            InternalProp[] props = model.props.ToArray();
            Transform group = LayoutEngine.Apply(model, session.Data, catalog);
            Assert.Same(model.transform, group.parent);
            Assert.All(props[0].GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            // Source (.3,.2,.4), plus the 0.1 raise, plus the 5 along z.
            Near(new Vector3(.3f, .3f, 5.4f), props[1].transform.position);
            InternalProp light = model.props.Single(p => p.propName == "ExampleLight"), gauge = model.props.Last(p => p.propName == "ExampleGauge");
            Near(new Vector3(0, 1, 5), light.transform.position);
            // The clone lands at (.2,.5,5.6): the source gauge's pose plus the 0.2 x offset and
            // the 5 z shift.
            Near(new Vector3(.2f, .5f, 5.6f), gauge.transform.position);
            Assert.Equal(new[] { "UIVA_Seat_0", "UIVA_Seat_1" }, model.seats.Select(s => s.seatTransformName));
            // Seat 1 is at its (1,0,0) plus the z shift, while the eye offset stays local and
            // unshifted.
            Near(new Vector3(1, 0, 5), model.seats[1].seatTransform.position);
            Near(new Vector3(0, 1, 0), model.seats[1].kerbalEyeOffset);

            // Points the second PROP_EDIT at index 7, which the three-prop source does not have,
            // so Apply throws.
            session.Layout.GetNodes("PROP_EDIT")[1].SetValue("index", "7");
            Assert.Contains("Cannot safely apply edited prop [7]", Assert.Throws<FormatException>(() => LayoutEngine.Apply(part.AddInternalPart(part.partInfo.internalConfig), session.Data, catalog)).Message);
            // A snapshot version of 3 is refused.
            session.Data.SetValue("version", "3");
            Assert.Throws<FormatException>(() => LayoutEngine.Apply(model, session.Data, catalog));
            UnityEngine.Object.DestroyImmediate(model.gameObject);
        }

        /// <summary>
        /// IsDirty is false whenever the data is back at the last saved state and true after
        /// MarkUnsaved, as the steps below trace.
        /// </summary>
        [Fact]
        public void EditSessionUndoRedoAndDirtyState()
        {
            var session = new EditSession(new ConfigNode("UIVA_SNAPSHOT"));
            // Undo with no history does nothing.
            session.Undo();
            Assert.False(session.IsDirty);
            // Checkpoint before each change records the state to return to.
            session.Checkpoint(); session.Data.AddValue("a", "1");
            session.Checkpoint(); session.Data.SetValue("a", "2", true);
            Assert.True(session.IsDirty);
            session.Undo();
            Assert.Equal("1", session.Data.GetValue("a"));
            session.Undo();
            Assert.False(session.IsDirty);
            // Both undone steps wait on the redo stack.
            Assert.Equal(2, session.RedoStack.Count);
            session.Redo();
            Assert.Equal("1", session.Data.GetValue("a"));
            session.MarkSaved();
            var replacement = new ConfigNode("UIVA_SNAPSHOT");
            replacement.AddValue("b", "3");
            // Replace keeps its own copy, so the later change to replacement leaves Data at 3. It
            // clears redo but can itself be undone.
            session.Replace(replacement);
            replacement.SetValue("b", "4", true);
            Assert.Equal("3", session.Data.GetValue("b"));
            Assert.Empty(session.RedoStack);
            Assert.True(session.IsDirty);
            session.Undo();
            Assert.False(session.IsDirty);
            // MarkUnsaved forces dirty even though the data equals the saved state.
            session.MarkUnsaved();
            Assert.True(session.IsDirty);
        }
    }
}
