/*
 * Exercises editor features beyond plain transforms, each through a fresh HostSession script built
 * by Open. Covered are camera slots, EVA entrances and ladders, undo with the unsaved marker in
 * the title, preset export and import, and Apply and Reset for Part. Diagnostics copied to the
 * clipboard and the saved window layout are checked too. Results are read from show snapshots,
 * command output and the files written under Active, UserPresets or PluginData. Several tests make
 * changes after Apply for Part to show that those changes stay out of the saved file.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    public class EditorPresetTests
    {
        /// <summary>
        /// Folder for applied part configs; tests append the part name and .cfg.
        /// </summary>
        const string Active = "GameData/UniversalIVAEditor/UserPresets/Active/";
        /// <summary>
        /// Opens the editor with the given part and exampleCabin, then selects the given part in
        /// the launcher before the test's own lines.
        /// </summary>
        static string[] Open(string part, params string[] lines) => new[] { "editor " + part + " exampleCabin", "launcher", "click " + part }.Concat(lines).ToArray();

        [Fact]
        public void CamerasAddEditAdvancedConvertRemove()
        {
            var host = new HostSession("hullcam");
            // Prefix of the camera inputs for slot ExampleDockingCam. Per-axis fields end in
            // position:N, while the Advanced view uses one position field.
            string f = "UIVA:camera:ExampleDockingCam:";
            string[] shows = HostSession.Shows(host.Run(Open("exampleCamPod", "click ExamplePodSpace", "click Camera", "click ExampleDockingCam", "click Add camera",
                "type " + f + "position:0 0.1", "type " + f + "position:2 0.3", "click Set", "show",
                "click Debug", "click Advanced", "show", "click Existing HullCam", "click Use ExampleHullCam", "type " + f + "position 0,0,0", "click Update camera",
                "click Simple", "click Convert to Local camera", "show", "click Apply for Part", "click Remove camera", "show")));
            Assert.Contains("\"ExampleDockingCam (assigned)\"", shows[0]);
            Assert.Contains("[Label] \"N\"", shows[0]);
            // The Advanced view joins the three axes set earlier into one comma-separated value.
            Assert.Contains("name=\"" + f + "position\" value=\"0.1,0,0.3\"", shows[1]);
            // After conversion the camera reads 0, 0.2, 0.5, the values Apply saves below.
            Assert.Contains("name=\"" + f + "position:1\" value=\"0.2\"", shows[2]);
            Assert.Contains("name=\"" + f + "position:2\" value=\"0.5\"", shows[2]);
            // Remove camera ran after Apply, so the slot toggle is off here while the saved file
            // keeps the local camera.
            Assert.Contains("Toggle] \"ExampleDockingCam\" value=\"off\"", shows[3]);
            string saved = host.Read(Active + "exampleCamPod.cfg");
            Assert.Contains("slot = ExampleDockingCam", saved);
            Assert.Contains("source = local", saved);
            Assert.Contains("position = 0,0.2,0.5", saved);
        }

        [Fact]
        public void EvaEntranceLadderBoardingDelete()
        {
            var host = new HostSession();
            // Sets the entrance at 0.5, 1, -0.25, clicks the boarding toggle once, and stretches a
            // new ladder's y scale to 2 before Apply.
            string output = host.Run(Open("examplePod", "click EVA", "click Add Entrance", "click External Entry",
                "type position:0 0.5", "type position:1 1", "type position:2 -0.25", "click Set", "click Allow boarding from outside",
                "click Add Ladder area", "type scale:1 2", "mouse 980 457 down", "mouse 980 457 up", "show", "click Apply for Part",
                "click Delete Ladder", "show"));
            string[] shows = HostSession.Shows(output);
            Assert.Contains("\"EVA Entry\"", shows[0]);
            Assert.Contains("\"Facing\"", shows[0]);
            // Delete Ladder came after Apply, so the ladder is gone from the view but remains in
            // the file.
            Assert.DoesNotContain("Toggle] \"Ladder ", shows[1]);
            string saved = host.Read(Active + "examplePod.cfg");
            // One click on Allow boarding turns it off.
            Assert.Contains("boarding = false", saved);
            Assert.Contains("position = 0.5,1,-0.25", saved);
            // Only the ladder's y scale was typed; x 0.4 and z 0.3 are its starting size.
            Assert.Contains("scale = 0.4,2,0.3", saved);
        }

        [Fact]
        public void UndoRedoAndDirtyTitle()
        {
            var host = new HostSession();
            string[] shows = HostSession.Shows(host.Run("editor exampleCabin", "launcher", "click exampleCabin", "click Props", "click Placed", "click [1] ExampleSwitch",
                "type position:0 0.25", "click Set", "frame 15", "show", "click Undo", "frame 15", "show", "click Redo", "frame 15", "show",
                "click Undo", "type position:1 0.5", "click Set", "click Apply for Part"));
            // Unsaved changes add " *" to the window title. Undoing back to the start removes it,
            // and Redo brings it back.
            Assert.Contains("Example Cabin *\"", shows[0]);
            Assert.Contains("Example Cabin\"", shows[1]);
            Assert.Contains("position:0\" value=\"0\"", shows[1]);
            Assert.Contains("Example Cabin *\"", shows[2]);
            Assert.Contains("position:0\" value=\"0.25\"", shows[2]);
            // The edit made after Undo replaces the undone x move, so the file has x 0 and y 0.5.
            Assert.Contains("position = 0,0.5,0", host.Read(Active + "exampleCabin.cfg"));
        }

        [Fact]
        public void PresetsExportBrowseImportReload()
        {
            var host = new HostSession();
            // Two presets in one file make bad.cfg fail on import.
            host.Write("GameData/UniversalIVAEditor/UserPresets/Shared/bad.cfg", "UIVA_PRESET\n{\n id = a\n}\nUIVA_PRESET\n{\n id = b\n}\n");
            // Export writes under UserPresets, using the title as the file name. The typed \n is
            // stored as <br> and comes back as a line break when imported.
            string output = host.Run(Open("examplePod", "click User Presets", "type UIVA:preset:name Pod Layout", "type UIVA:preset:author Jeb",
                "type UIVA:preset:description first line\\nsecond line", "click Export", "click IVA : Example Pod", "click exampleCabin",
                "click [+] Shared", "click bad.cfg", "click Import selected", "show", "click Parent", "click Pod Layout.cfg",
                "click Import selected", "show", "click Reload Presets", "show"));
            string[] shows = HostSession.Shows(output);
            string file = host.Read("GameData/UniversalIVAEditor/UserPresets/Pod Layout.cfg");
            Assert.Contains("title = Pod Layout", file);
            Assert.Contains("author = Jeb", file);
            Assert.Contains("description = first line<br>second line", file);
            Assert.Contains("File must contain exactly one UIVA_PRESET", shows[0]);
            // After Parent leaves Shared, the exported file is opened for exampleCabin, the part
            // chosen before browsing.
            Assert.Contains("Opened Pod Layout.cfg for exampleCabin", shows[1]);
            Assert.Contains("value=\"first line\\nsecond line\"", shows[1]);
            Assert.Contains("Presets reloaded.", shows[2]);
            Assert.Contains("[+] Shared", shows[2]);
        }

        [Fact]
        public void ApplyForPartReopensAndResetDisables()
        {
            var host = new HostSession();
            // The first Apply saves x 0.25 and the second adds y 0.5. Reopening shows the applied
            // state, and after Reset, reopening shows y back at 0.
            string[] shows = HostSession.Shows(host.Run(Open("examplePod", "type UIVA::position:0 0.25", "click Set", "click Apply for Part",
                "type UIVA::position:1 0.5", "click Set", "click Apply for Part", "click Close", "launcher", "click examplePod", "show",
                "click Reset for Part", "click Close", "launcher", "click examplePod", "show")));
            Assert.Contains("position:1\" value=\"0.5\"", shows[0]);
            Assert.Contains("position:1\" value=\"0\"", shows[1]);
            // Reset for Part writes a UIVA_DISABLED node instead of deleting the part's file.
            Assert.Contains("UIVA_DISABLED", host.Read(Active + "examplePod.cfg"));
            // Backups match examplePod.cfg.*.bak. Two exist, and one holds the state applied
            // before Reset.
            string[] backups = Directory.GetFiles(Path.Combine(host.Root, Active), "examplePod.cfg.*.bak");
            Assert.Equal(2, backups.Length);
            Assert.Contains(backups, b => File.ReadAllText(b).Contains("position = 0.25,0.5,0"));
        }

        [Fact]
        public void DebugDiagnosticsCopied()
        {
            var host = new HostSession();
            host.Write("GameData/UniversalIVAEditor/UserPresets/broken.cfg", "UIVA_PRESET\n{\n id = broken\n}\n");
            string output = host.Run(Open("examplePod", "click Debug", "click Copy diagnostics", "clipboard"));
            // The clipboard command prints what Copy diagnostics stored: installation status lines
            // first, then per-file load errors and camera problems.
            Assert.Contains("clipboard: MAS not installed\nReviva not installed", output);
            Assert.Contains("broken.cfg: Missing version in UIVA_PRESET", output);
            Assert.Contains("Camera source missing: ExampleScreen needs 'ExampleDockingCam'", output);
        }

        [Fact]
        public void WindowLayoutSavedOnCloseAndLoaded()
        {
            var host = new HostSession();
            // The drags and the typed value change the window and panel layout, and Close writes
            // them to PluginData/UI.cfg.
            host.Run(Open("examplePod", "mouse 100 80 down", "mouse 150 130 drag", "mouse 150 130 up",
                "mouse 1168 853 down", "mouse 1068 803 drag", "mouse 1068 803 up", "mouse 332 450 down", "mouse 382 450 drag", "mouse 382 450 up",
                "mouse 775 450 down", "mouse 735 450 drag", "mouse 735 450 up", "type 82 40", "click Close"));
            string ui = host.Read("GameData/UniversalIVAEditor/PluginData/UI.cfg");
            Assert.Contains("window = 80,125,1000,690", ui);
            Assert.Contains("sidebar = 290", ui);
            Assert.Contains("inspector = 320", ui);
            Assert.Contains("exteriorTransparency = 40", ui);
            // A new run opens the window at the saved rect, so the layout survives between
            // sessions.
            Assert.Contains("[Window] \"Universal IVA Editor — Example Pod\" rect=(80,125,1000,690)", host.Run(Open("examplePod", "show")));
        }
    }
}
