/*
 * Drives the editor through HostSession scripts on the exampleCabin part. Each script mixes
 * clicks, typed values, mouse events and show snapshots. The tests then check the snapshots and
 * the config that Apply for Part writes to Active. Line and Field pull single lines out of a
 * snapshot, so each assertion targets one widget. The cases cover the internal picker, numeric
 * inspector input, gizmo drags with undo, and the preview camera.
 */
using System;
using System.Linq;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    public class EditorEditTests
    {
        const string Active = "GameData/UniversalIVAEditor/UserPresets/Active/exampleCabin.cfg";
        /// <summary>
        /// Common prefix that enters the editor, opens the launcher and picks the part. Every test
        /// appends its own steps.
        /// </summary>
        static readonly string[] Open = { "editor exampleCabin", "launcher", "click exampleCabin" };
        /// <summary>
        /// First throws when no line matches, which fails the test instead of passing silently.
        /// </summary>
        static string Line(string show, string start) => show.Split('\n').First(l => l.TrimStart().StartsWith(start));
        /// <summary>
        /// Matches an input whose name contains UIVA: plus the key and the field followed by a
        /// quote. For example, Field(show, "whole", "position:2") finds
        /// name="UIVA:whole:position:2".
        /// </summary>
        static string Field(string show, string key, string field) => show.Split('\n').First(l => l.Contains("name=\"UIVA:" + key) && l.Contains(field + "\""));
        /// <summary>
        /// Key handed to Field to find the placed gauge's inspector inputs in the gizmo test.
        /// </summary>
        const string Gauge = "edit:568a0b9689ff0bfb3af4a70a83ca743a6321e356f2e5c1070cb49742e348588a";

        [Fact]
        public void ChoosingAnInternalFiltersAndBuildsItsPreview()
        {
            var host = new HostSession();
            // WarnSpace has no InternalSeat module, one prop the game knows and one it does not.
            host.Write("GameData/Test/warn.cfg", "INTERNAL\n{\n name = WarnSpace\n MODEL\n {\n  model = Example/Spaces/cabin\n }\n"
                + " PROP\n {\n  name = ExampleFlapLabel\n  position = 0, 0.3, 0.5\n }\n PROP\n {\n  name = NoSuchProp\n }\n}\n");
            // Shows returns one snapshot per show command, in order: the filtered picker, the
            // placed-props list, and the debug view.
            string[] shows = HostSession.Shows(host.Run(Open.Concat(new[] { "type \"\" warn", "show", "click WarnSpace", "click Props", "click Placed", "show", "click Debug", "show" }).ToArray()));
            Assert.Contains("\"WarnSpace  [0 seats]\"", shows[0]);
            Assert.DoesNotContain("ExampleCabinSpace", shows[0]);
            // Only the loaded prop is listed, at index 0, while the unknown one counts toward the
            // notices.
            Assert.Contains("\"[0] ExampleFlapLabel\"", shows[1]);
            Assert.Contains("IVA remains editable — 2 notice(s)", shows[1]);
            Assert.Contains("NoSuchProp: source=1, loaded=0", shows[2]);
            Assert.Contains("FAR plugin unavailable: ExampleFlapLabel", shows[2]);
        }

        [Fact]
        public void InspectorSetsPropAddedPropSeatAndWholeIva()
        {
            var host = new HostSession();
            string output = host.Run(Open.Concat(new[] {
                "click Props", "click Placed", "click [2] ExampleGauge",
                "type position:0 0.25", "click Set",
                "type euler:1 90", "mouse 980 369 down", "mouse 980 369 up",
                "type scale:0 2", "mouse 980 417 down", "mouse 980 417 up",
                "type scale:1 0", "mouse 980 417 down", "mouse 980 417 up",
                "type position:2 NaN", "click Set",
                "click Library", "click ExampleGauge", "type position:1 0.3", "click Set",
                "click IVA placement", "click Seats", "click Create / fill seat map", "click Seat 1", "type seat:1:position:0 0.7", "click Set",
                "click Internals", "click Select whole IVA", "type whole:position:2 0.1", "click Set", "show",
                "click Reset selection", "click Apply for Part" }).ToArray());
            // Both rejected inputs leave their axes unchanged: scale y stays 1 and position z
            // stays 0, as the saved transform shows.
            Assert.Contains("Scale must be positive", output);
            Assert.Contains("Enter finite numbers", output);
            // The whole-IVA offset appears in the inspector, but Reset selection clears it before
            // Apply, so the saved TRANSFORM below is the identity.
            Assert.Contains("value=\"0.1\"", Field(HostSession.Shows(output)[0], "whole", "position:2"));
            string saved = host.Read(Active);
            // A 90° turn about y is saved as the quaternion (0, sin 45°, 0, cos 45°), about 0.7071
            // in both non-zero parts.
            Assert.Contains("position = 0.25,0,0\n\t\trotation = 0,0.707106769,0,0.707106769\n\t\tscale = 2,1,1", saved.Replace("\r", ""));
            Assert.Contains("name = ExampleGauge\n\t\tposition = 0,0.3,0", saved.Replace("\r", ""));
            Assert.Contains("slot = 1\n\t\ttransform = seat-1\n\t\tposition = 0.7,0,0", saved.Replace("\r", ""));
            Assert.Contains("TRANSFORM\n\t{\n\t\tposition = 0,0,0\n\t\trotation = 0,0,0,1\n\t\tscale = 1,1,1", saved.Replace("\r", ""));
        }

        [Fact]
        public void GizmoDragsMoveRotateAndScaleWithOneUndoStepEach()
        {
            var host = new HostSession();
            string output = host.Run(Open.Concat(new[] {
                "click Props", "click Placed", "click [2] ExampleGauge",
                "mouse 579 401 down", "mouse 609 381 drag", "mouse 609 381 up",
                "mouse 634 406 down", "mouse 650 406 drag", "mouse 684 406 drag", "mouse 684 406 up", "show",
                "click Undo", "show", "click Redo",
                "mouse 684 406 down", "mouse 730 406 drag", "key Escape", "mouse 730 406 up", "show",
                "click Rotate", "mouse 698 342 down", "mouse 635 317 drag", "mouse 635 317 up",
                "click Scale", "mouse 670 371 down", "mouse 705 336 drag", "mouse 705 336 up",
                "mouse 635 406 down", "mouse 665 376 drag", "mouse 665 376 up",
                "click Move", "click Local axes", "click Snap", "mouse 685 406 down", "mouse 710 406 drag", "mouse 710 406 up",
                "click Apply for Part" }).ToArray());
            string[] shows = HostSession.Shows(output);
            // After both drags the gauge x is 0.69. One Undo returns it to 0.26, the value after
            // the first drag, so the multi-event second drag counted as one step.
            Assert.Contains("value=\"0.69\"", Field(shows[0], Gauge, "position:0"));
            Assert.Contains("value=\"0.26\"", Field(shows[1], Gauge, "position:0"));
            Assert.DoesNotContain("(disabled)", Line(shows[1], "[Button] \"Redo\""));
            // Escape during the third drag cancels it, so x stays 0.69 after Redo and the redo
            // history is used up.
            Assert.Contains("value=\"0.69\"", Field(shows[2], Gauge, "position:0"));
            Assert.Contains("(disabled)", Line(shows[2], "[Button] \"Redo\""));
            string saved = host.Read(Active);
            Assert.Contains("position = 0.907", saved);
            // The saved rotation is 45° about z: (0, 0, sin 22.5°, cos 22.5°).
            Assert.Contains(",0.17,0\n\t\trotation = 0,0,0.382683456,0.9238795\n\t\tscale = 2.55750012,1.55000007,1.55000007", saved.Replace("\r", ""));
        }

        [Fact]
        public void PreviewOrbitsPansZoomsSelectsAndCentres()
        {
            var host = new HostSession();
            string[] shows = HostSession.Shows(host.Run(Open.Concat(new[] {
                "mouse 640 470 down", "mouse 640 470 up", "show",
                "mouse 400 600 down 1", "mouse 700 600 drag 1", "mouse 700 600 up 1",
                "mouse 554 600 down 2", "mouse 604 600 drag 2", "mouse 604 600 up 2",
                "scroll 10", "mouse 554 600 down 2", "mouse 604 600 drag 2", "mouse 604 600 up 2",
                "click Props", "click Library", "click ExampleGauge", "show",
                "click Placed", "click [2] ExampleGauge", "click Move Camera to Center", "click Library", "click ExampleGauge", "show",
                "type 82 40", "show", "click Exterior", "show" }).ToArray()));
            // The click on the preview selects the prop under the cursor.
            Assert.Contains("[Label] \"[1] ExampleSwitch\"", shows[0]);
            // Orbit by 90° turns the pan onto +z: 0.3 m at distance 3, then 0.8155 m after zooming to 3·e.
            Assert.Contains("value=\"1.1155\"", Field(shows[1], "add:", "position:2"));
            // After Move Camera to Center on the placed gauge, the library add position reads y
            // 0.5 and z 0.6.
            Assert.Contains("value=\"0.5\"", Field(shows[2], "add:", "position:1"));
            Assert.Contains("value=\"0.6\"", Field(shows[2], "add:", "position:2"));
            Assert.Contains("[Label] \"40%\"", shows[3]);
            // Turning Exterior off also hides the Transparency control.
            Assert.Contains("[Toggle] \"Exterior\" value=\"off\"", shows[4]);
            Assert.DoesNotContain("Transparency", shows[4]);
        }
    }
}
