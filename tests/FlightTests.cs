/*
 * End-to-end flight checks drive a HostSession through scripted editor and flight commands, then
 * assert on the text it prints. Cabin builds one known edited layout through the editor UI and
 * saves it as the active preset. Each test then flies the part and tampers with the preset or the
 * source spaces file through Edit, to show the layout being applied, rejected with a fallback to
 * the original IVA, or tolerated. Every test starts from a fresh HostSession, so file changes
 * carry over only between the Run calls of that one test.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    public class FlightTests
    {
        /// <summary>
        /// Paths relative to the host root: Active is the preset file for exampleCabin that the
        /// tests below read, rewrite and delete, and Spaces holds the source definition of the
        /// ExampleCabinSpace internal the layout was built from.
        /// </summary>
        const string Active = "GameData/UniversalIVAEditor/UserPresets/Active/exampleCabin.cfg", Spaces = "GameData/Example/Spaces/spaces.cfg";

        // Apply for Part: IVA up 0.1, switch [0] -0.2 in x, switch [1] deleted, gauge cloned, light added, seat 1 up 0.25.
        static HostSession Cabin()
        {
            var host = new HostSession();
            // Each string is one host command. The type lines give a field key and a value:
            // UIVA::position:1 0.1 sets y of the whole layout, the bare 0 -0.2 sets x of the
            // selected prop, and the seat key sets y of seat 1. The seat map is filled before Seat
            // 1 is selected.
            string output = host.Run("editor exampleCabin", "launcher", "click (exampleCabin)", "type UIVA::position:1 0.1", "click Set",
                "click Props", "click Placed", "click [0] ExampleSwitch", "type 0 -0.2", "click Set", "click [1] ExampleSwitch", "click Delete",
                "click [2] ExampleGauge", "click Duplicate", "click Library", "click ExampleLight", "click Seats", "click Create / fill seat map",
                "click Seat 1", "type UIVA:seat:1:position:1 0.25", "click Set", "click Apply for Part");
            // Fails here if the script did not reach its final click, so the tests never fly a
            // half-made preset.
            Assert.Contains("clicked Apply for Part", output);
            return host;
        }

        /// <summary>
        /// Replaces only the first regex match, reading and writing through the host so that the
        /// next Run sees the change; a pattern that matches nothing leaves the file as it was.
        /// </summary>
        static void Edit(HostSession host, string file, string pattern, string replacement) =>
            host.Write(file, new Regex(pattern).Replace(host.Read(file), replacement, 1));

        /// <summary>
        /// Three flights of the same part: with the intact preset, with seat 1 cut from the preset,
        /// and with one switch cut from the source IVA. The last two must reject the preset and
        /// show the unedited seats.
        /// </summary>
        [Fact]
        public void J16_ActivePresetBuildsTheIvaAndABrokenOneFallsBack()
        {
            var host = Cabin();
            string output = host.Run("flight exampleCabin 2", "iva");
            Assert.Contains("UIVA_LayoutTransform local (0,0.1,0)", output);
            // Switch [0] gets a delta child holding only the -0.2 x offset, with identity rotation
            // and unit scale; its world y of 0.3 includes the 0.1 raise of the whole layout.
            Assert.Contains("UIVA_Delta local (-0.2,0,0) (0,0,0) (1,1,1) world (-0.5,0.3,0.4)", output);
            // The deleted switch is hidden rather than removed and keeps its source local
            // position.
            Assert.Contains("#1 ExampleSwitch (hidden) local (0.3,0.2,0.4)", output);
            // The clone is matched by pattern because its index is not fixed by the script.
            Assert.Matches(@"#\d+ ExampleGauge local \(0,0,0\)", output);
            // The added light sits under a UIVA_AddedPlacement transform, so its name is on the
            // indented line that follows.
            Assert.Matches(@"UIVA_AddedPlacement local [^\n]*\n +ExampleLight", output);
            // Seats are rebuilt as UIVA_Seat_n transforms, and the crew stay in their slots.
            Assert.Contains("0 UIVA_Seat_0 crew=Jebediah Kerman kerbal=yes", output);
            Assert.Contains("1 UIVA_Seat_1 crew=Bill Kerman kerbal=yes world (0.6,0.35,0)", output);

            // Keeps the good preset so that the source tamper below starts from it.
            string saved = host.Read(Active);
            // Removes the whole SEAT block for slot 1, including the one nested node before its
            // closing brace, leaving an override for seat 0 only.
            Edit(host, Active, @"\tSEAT\s*\{\s*slot = 1[^}]*\}[^}]*\}\s*", "");
            output = host.Run("flight exampleCabin 2", "iva");
            // A partial seat map is refused before the internal is built, and the original name
            // SeatRight shows that the unedited IVA was used.
            Assert.Contains("Preset rejected before internal creation; original configuration restored", output);
            Assert.Contains("Seat overrides must define every crew slot", output);
            Assert.Contains("1 SeatRight crew=Bill Kerman kerbal=yes", output);

            // Restores the preset so that only the source change below differs.
            host.Write(Active, saved);
            // Drops the first ExampleSwitch PROP inside ExampleCabinSpace; $1 puts back the text
            // that comes before it.
            Edit(host, Spaces, @"(name = ExampleCabinSpace[\s\S]*?)\tPROP\s*\{\s*name = ExampleSwitch[^}]*\}", "$1");
            output = host.Run("flight exampleCabin 2", "iva");
            Assert.Contains("Source IVA changed beyond FreeIva metadata; IVA=ExampleCabinSpace", output);
            Assert.Contains("0 SeatLeft crew=Jebediah Kerman kerbal=yes", output);
            // Checks only the output from the iva command on, so nothing from the layout may
            // appear in the built internal.
            Assert.DoesNotContain("UIVA_", output.Substring(output.IndexOf("> iva")));
        }

        /// <summary>
        /// Seat 1 gets a viewRotation in the preset, and the camera is moved to each seat's eye.
        /// </summary>
        [Fact]
        public void J17_SeatViewTakesTheSeatsViewRotation()
        {
            var host = Cabin();
            // Inserts viewRotation right after slot = 1. The quaternion (0,0.259,0,0.966) is the
            // 30° turn about y that the assertion reads back as euler (0,30,0).
            Edit(host, Active, @"slot = 1\r?\n", "slot = 1\n\t\tviewRotation = 0,0.258819044,0,0.9659258\n");
            string output = host.Run("flight exampleCabin 2", "eye 0", "eye 1", "eye 1");
            // Seat 0 has no viewRotation and keeps identity; both cameras hang under
            // UIVA_ViewOrientation.
            Assert.Contains("camera on Jebediah Kerman's eye: euler (0,0,0) rotation (0,0,0,1) position (0,0.67,0.15) parent UIVA_ViewOrientation", output);
            Assert.Contains("camera on Bill Kerman's eye: euler (0,30,0) rotation (0,0.259,0,0.966) position (0.6,0.92,0.15) parent UIVA_ViewOrientation", output);
        }

        /// <summary>
        /// Props that need absent plugins, or a camera source missing from the vessel, are reported
        /// during flight, and the next editor visit shows them in the Debug text as the last
        /// flight's unverified result.
        /// </summary>
        [Fact]
        public void J18_FlightDiagnosticsReachTheEditorsDebugText()
        {
            var host = new HostSession();
            // One Run covers the whole round trip: edit, apply, fly, modify, then reopen the
            // editor and show the Debug tab.
            string output = host.Run("editor examplePod", "launcher", "click (examplePod)", "click Props", "click ExampleFlapLabel", "click Apply for Part",
                "flight examplePod 1", "modify", "editor examplePod", "launcher", "click (examplePod)", "click Debug", "show");
            Assert.Contains("Integration: FAR plugin unavailable: ExampleFlapLabel needs FerramAerospaceResearch and RPM JSIFAR.", output);
            Assert.Contains("Integration: Camera source missing: ExampleScreen needs 'ExampleDockingCam' on the vessel.", output);
            Assert.Contains("Integration: RPM JSIFAR adapter unavailable or initialization failed.", output);
            // Searches only the last text area, which is the Debug view opened at the end of the
            // script.
            string debug = output.Substring(output.LastIndexOf("[TextArea]"));
            // In the verbatim pattern, \\n matches a literal backslash followed by n in the
            // printed text, not a line break.
            Assert.Matches(@"Last flight \(unverified\):\\n.*Prop \d+ ExampleScreen ExampleDockingCam \| Camera source missing / ambiguous \| ExampleDockingCam matches=0", debug);
            Assert.Matches(@"Last flight \(unverified\):\\n.*Prop \d+ ExampleFlapLabel JSIFAR \| Not installed \| RPM adapter type missing", debug);
        }

        /// <summary>
        /// A preset moved out of the user folder into a mod preset folder still applies, while
        /// conflicting user definitions make the part fall back to its original IVA.
        /// </summary>
        [Fact]
        public void J24_CatalogRulesAsThePlayerMeetsThem()
        {
            var host = Cabin();
            // Copies the active preset into a mod preset file without managed = true and deletes
            // the active copy, so the layout can come only from the mod file.
            host.Write("GameData/Example/Presets/cabin.cfg", host.Read(Active).Replace("managed = true", ""));
            File.Delete(Path.Combine(host.Root, Active));
            Assert.Contains("1 UIVA_Seat_1 crew=Bill Kerman", host.Run("flight exampleCabin 2", "iva"));

            // Reads the layout id from the copied preset so that extra.cfg can reuse it and
            // collide.
            string layoutId = Regex.Match(host.Read("GameData/Example/Presets/cabin.cfg"), @"id = (user\.layout\.\w+)").Groups[1].Value;
            // extra.cfg adds a second default for the same part and a layout with the same id; the
            // catalog reports each conflict against extra.cfg.
            host.Write("GameData/UniversalIVAEditor/UserPresets/extra.cfg", "UIVA_DEFAULT\n{\n version = 2\n id = second\n part = exampleCabin\n preset = x\n}\n"
                + "UIVA_LAYOUT\n{\n version = 2\n id = " + layoutId + "\n internal = ExampleCabinSpace\n}\n");
            string output = host.Run("flight exampleCabin 2", "iva", "editor exampleCabin", "launcher", "click (exampleCabin)", "click Debug", "show");
            Assert.Contains("extra.cfg: Multiple defaults for exampleCabin", output);
            Assert.Contains("extra.cfg: Duplicate definition ID: " + layoutId, output);
            // With those conflicts, the flight shows the original SeatRight seat.
            Assert.Contains("1 SeatRight crew=Bill Kerman", output);

            // Replacing extra.cfg with a UIVA_DISABLED entry for the part brings back the original
            // seats, and no rejection is logged.
            host.Write("GameData/UniversalIVAEditor/UserPresets/extra.cfg", "UIVA_DISABLED\n{\n part = exampleCabin\n}\n");
            output = host.Run("flight exampleCabin 2", "iva");
            Assert.Contains("1 SeatRight crew=Bill Kerman", output);
            Assert.DoesNotContain("UniversalIVAEditor] Preset rejected", output);
        }

        /// <summary>
        /// A layout stays valid when FreeIva-style content is added to its source, and a rules file
        /// can declare further expected additions.
        /// </summary>
        [Fact]
        public void J25_LayoutSurvivesFreeIvaContentAndReadsTheRulesFile()
        {
            var host = Cabin();
            string original = host.Read(Spaces);
            // Defines the FreeIva_Hatch prop so that the PROP inserted below resolves.
            host.Write("GameData/Test/hatch.cfg", "PROP\n{\n name = FreeIva_Hatch\n MODEL\n {\n  model = Example/Props/switch\n }\n}\n");
            // Inserts an InternalModuleFreeIva module and a hatch prop just before the gauge,
            // which moves the gauge from index 2 to 3.
            Edit(host, Spaces, @"(name = ExampleCabinSpace[\s\S]*?)(\tPROP\s*\{\s*name = ExampleGauge)",
                "$1\tMODULE\n\t{\n\t\tname = InternalModuleFreeIva\n\t}\n\tPROP\n\t{\n\t\tname = FreeIva_Hatch\n\t\tposition = 0, 0, -0.8\n\t}\n$2");
            // The editor then lists the gauge as [3], and a new edit to it is applied on the
            // changed source.
            string output = host.Run("flight exampleCabin 2", "iva", "editor exampleCabin", "launcher", "click (exampleCabin)", "click Props", "click Placed", "show",
                "click [3] ExampleGauge", "type position:1 0.4", "click Set", "click Apply for Part");
            Assert.Contains("UIVA_LayoutTransform local (0,0.1,0)", output);
            Assert.Contains("1 UIVA_Seat_1 crew=Bill Kerman kerbal=yes world (0.6,0.35,0)", output);
            Assert.Contains("[Button] \"[3] ExampleGauge\"", output);

            // Adds a light right after the module; an addition that the metadata does not cover
            // rejects the layout.
            Edit(host, Spaces, @"(name = InternalModuleFreeIva\s*\})", "$1\n\tPROP\n\t{\n\t\tname = ExampleLight\n\t\tposition = 0, 0, 0.9\n\t}");
            output = host.Run("flight exampleCabin 2", "iva");
            Assert.Contains("Source IVA changed beyond FreeIva metadata", output);
            // A rule for ExampleCabinSpace that patches in the same light makes that addition
            // expected, so the layout applies again.
            host.Write("GameData/UniversalIVAEditor/Compatibility/FreeIvaRules.cfg",
                "UIVA_FREEIVA_RULE\n{\n internal = ExampleCabinSpace\n @INTERNAL[ExampleCabinSpace]\n {\n  PROP\n  {\n   name = ExampleLight\n   position = 0, 0, 0.9\n  }\n }\n}\n");
            output = host.Run("flight exampleCabin 2", "iva");
            Assert.DoesNotContain("Source IVA changed", output);
            Assert.Contains("1 UIVA_Seat_1 crew=Bill Kerman kerbal=yes world (0.6,0.35,0)", output);

            // The layout saved again under FreeIVA still fits the IVA once FreeIVA is gone.
            File.Delete(Path.Combine(host.Root, "GameData/UniversalIVAEditor/Compatibility/FreeIvaRules.cfg"));
            // Puts back the plain source; the preset saved on the changed source must still be
            // accepted.
            host.Write(Spaces, original);
            output = host.Run("flight exampleCabin 2", "iva");
            Assert.DoesNotContain("Preset rejected", output);
        }
    }
}
