/*
 * Drives the editor's prop tools through scripted HostSession commands. The areas covered are the
 * prop library (thumbnails, filtering, placing at the view centre), the placed list (duplicate,
 * move, delete, discard), and the seat map (eye offset, view yaw, seat-view placement). Each test
 * then reads the one preset file written under UserPresets/Active and checks the layout nodes it
 * holds.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    public class PropLibraryTests
    {
        /// <summary>
        /// Single throws unless exactly one .cfg is in the Active folder, so a stray second file
        /// fails the test.
        /// </summary>
        static ConfigNode Active(HostSession host) => ConfigNode.Load(Directory.GetFiles(
            Path.Combine(host.Root, "GameData/UniversalIVAEditor/UserPresets/Active"), "*.cfg").Single()).GetNode("UIVA_LAYOUT");

        /// <summary>
        /// Allows 0.002 units of float error from rotations and reports the actual vector on
        /// failure.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < .002f, actual.ToString());

        /// <summary>
        /// Each drawn thumbnail appears in the output as a DrawTexture call sized 95 by 73, so
        /// counting those counts thumbnails.
        /// </summary>
        static int Thumbnails(string shown) => Regex.Matches(shown, @"\[DrawTexture\] rect=\([\d.]+,[\d.]+,95,73\)").Count;

        [Fact]
        public void LibraryRendersThumbnailsFiltersAndAddsAtViewCentre()
        {
            var host = new HostSession();
            host.Write("GameData/Test/bare.cfg", "PROP\n{\n\tname = ExampleBare\n}\n");
            // Shows are taken after zero, one and twelve frames, then after filtering with light.
            // A middle-button drag of (50, -20) pixels pans the view before a light is added and
            // applied.
            string output = host.Run("editor exampleCabin", "open exampleCabin props", "show", "frame 1", "show", "frame 12", "show",
                "type \"\" light", "show", "mouse 500 500", "mouse 500 500 down 2", "mouse 550 480 drag 2", "mouse 550 480 up 2",
                "click ExampleLight", "click Apply for Part");
            string[] shows = HostSession.Shows(output);
            // One prop rendered per frame: the first (ExampleBare) fails with its error, then one image a frame.
            Assert.Contains("tip=\"ExampleBare\\nTest/bare/PROP\\nNo active renderable mesh\"", shows[0]);
            // Before any frame no thumbnail is drawn, after one frame one, and after twelve frames
            // nine.
            Assert.Equal(new[] { 0, 1, 9 }, shows.Take(3).Select(Thumbnails));
            Assert.Contains("\"ExampleRadioLight\"", shows[3]);
            Assert.DoesNotContain("ExampleGauge", shows[3]);
            // Panning by (50, -20) px at distance 3 moves the view centre by -0.3 right and -0.12 up (pitch 10°).
            ConfigNode add = Active(host).GetNode("PROP_ADD");
            Assert.Equal("ExampleLight", add.GetValue("name"));
            // Passing Vector3.one as the default makes a missing position fail the check.
            Near(new Vector3(-.3f, -.12f * Mathf.Cos(10 * Mathf.Deg2Rad), -.12f * Mathf.Sin(10 * Mathf.Deg2Rad)), Configuration.Vector(add, "position", Vector3.one));
        }

        [Fact]
        public void PlacedPropsDuplicateDeleteAndDiscard()
        {
            var host = new HostSession();
            // Duplicates switch [1] and moves the copy to 0.25, moves gauge [2] to 0.1, and
            // deletes switch [0]. It then adds a library light and deletes it again, so only the
            // clone and the edits to existing props should be saved.
            host.Run("editor exampleCabin", "open exampleCabin props", "click Placed", "click [1] ExampleSwitch", "click Duplicate",
                "type 0 0.25", "click Set", "click [2] ExampleGauge", "type 0 0.1", "click Set", "click [0] ExampleSwitch", "click Delete",
                "click Library", "click ExampleLight", "click Placed", "click Delete", "click Apply for Part");
            ConfigNode layout = Active(host);
            ConfigNode clone = layout.GetNodes("PROP_ADD").Single();
            // The clone records its source through cloneIndex, not as a PROP_EDIT.
            Assert.Equal(new[] { "ExampleSwitch", "1", "0.25,0,0" }, new[] { clone.GetValue("name"), clone.GetValue("cloneIndex"), clone.GetValue("position") });
            ConfigNode[] edits = layout.GetNodes("PROP_EDIT").OrderBy(n => n.GetValue("index")).ToArray();
            // Edits are keyed by the original prop index: 0 is a deletion, 2 is a move, and the
            // added-then-deleted light leaves no node.
            Assert.Equal(new[] { "0", "2" }, edits.Select(n => n.GetValue("index")));
            Assert.Equal("true", edits[0].GetValue("delete"));
            Assert.Equal("0.1,0,0", edits[1].GetValue("position"));
            string file = Directory.GetFiles(Path.Combine(host.Root, "GameData/UniversalIVAEditor/UserPresets/Active"))[0];
            // Pointing the move's path at 9 leaves that edit unresolvable, so reopening the editor
            // offers to discard it.
            File.WriteAllText(file, File.ReadAllText(file).Replace("path = " + edits[1].GetValue("path"), "path = 9"));
            string output = host.Run("editor exampleCabin", "open exampleCabin props", "click Placed", "show",
                "click Discard unavailable Prop edits", "click Apply for Part");
            Assert.Contains("\"Discard unavailable Prop edits\"", output);
            // After discarding, only the deletion of index 0 remains.
            Assert.Equal("0", Active(host).GetNodes("PROP_EDIT").Single().GetValue("index"));
        }

        [Fact]
        public void SeatMapAssignEyeOffsetViewAndSeatView()
        {
            var host = new HostSession();
            // Fills the seat map and sets seat 1's eye offset and view yaw through typed fields
            // confirmed by clicks. It then assigns a slot, previews the seat view, and adds a
            // light from that view.
            host.Run("editor exampleCabin", "open exampleCabin props", "click Seats", "click Create / fill seat map", "click Seat 1",
                "type UIVA:seat:1:eyeOffset:1 0.1", "mouse 982 417 down", "mouse 982 417 up",
                "type UIVA:seat:1:viewEuler:1 90", "mouse 980 465 down", "mouse 980 465 up", "type 1 0", "click Assign slot",
                "click Preview seat view", "click Library", "click ExampleLight", "click Apply for Part");
            ConfigNode layout = Active(host);
            ConfigNode[] seats = layout.GetNodes("SEAT");
            // The seats end up holding slots 1 and 0; the second seat node, on SeatRight, carries
            // the offset and the 90° yaw set above.
            Assert.Equal(new[] { "1", "0" }, seats.Select(n => n.GetValue("slot")));
            Assert.Equal(new[] { "SeatLeft", "SeatRight" }, seats.Select(n => n.GetNode("MODULE").GetValue("seatTransformName")));
            Assert.Equal("0.6,0,0", seats[1].GetValue("position"));
            Assert.Equal("0,0.1,0.05", seats[1].GetValue("eyeOffset"));
            Near(new Vector3(0, 90, 0), Configuration.Rotation(seats[1], "viewRotation").eulerAngles);
            // Seat view: eye = seat (0.6,0,0) + head (0,0.45,0) + eye (0,0.12,0.1) + offset, looking +x; the prop lands 0.1 ahead.
            Near(new Vector3(.7f, .67f, .15f), Configuration.Vector(layout.GetNode("PROP_ADD"), "position", Vector3.zero));
        }
    }
}
