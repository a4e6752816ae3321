/*
 * Exercises the preset rules through their public entry points. These cover validation of
 * INTEGRATION camera blocks and EVA blocks, camera placement against a loaded part, export with a
 * requirements block, and retargeting a preset file onto another part. They also cover metadata
 * and filename normalisation, and the atomic writer with its backup pruning. Every rule failure
 * surfaces as FormatException, so the tests compare messages to pin which rule fired. The class
 * joins the xUnit "Game" collection, so it never runs in parallel with other classes in that
 * collection that also load parts and write user files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    [Collection("Game")]
    public class PresetRulesTests
    {
        /// <summary>
        /// Builds a UIVA_PRESET with one INTEGRATION/CAMERA node from a valid default (slot
        /// ExtCam1, provider rpm, source local), then applies each "key=value" override in order.
        /// Splitting on the first '=' only keeps any later '=' in the value. SetValue with true
        /// creates a missing key, so an override can replace a default or add new keys such as
        /// camera or position.
        /// </summary>
        static ConfigNode Camera(params string[] kv)
        {
            var snapshot = new ConfigNode("UIVA_PRESET");
            var camera = snapshot.AddNode("INTEGRATION").AddNode("CAMERA");
            foreach (string[] pair in new[] { "slot=ExtCam1", "provider=rpm", "source=local" }.Concat(kv).Select(s => s.Split(new[] { '=' }, 2)))
                camera.SetValue(pair[0], pair[1], true);
            return snapshot;
        }
        /// <summary>
        /// Assert.Throws requires exactly FormatException, not a subclass; the returned message
        /// lets callers check which rule rejected the input.
        /// </summary>
        static string Rejects(Action action) => Assert.Throws<FormatException>(action).Message;
        /// <summary>
        /// Validates the default camera with the given overrides and expects a rejection.
        /// </summary>
        static string BadCamera(params string[] kv) => Rejects(() => IntegrationConfiguration.Validate(Camera(kv)));

        [Fact]
        public void IntegrationValidateRules()
        {
            // Accepted cases give the baseline. A disabled existing-rpm camera passes without a
            // camera value, while the enabled one further down fails with a message about the
            // camera, so enabled=false relaxes that requirement.
            IntegrationConfiguration.Validate(Camera());
            IntegrationConfiguration.Validate(Camera("source=existing-rpm", "enabled=false"));
            IntegrationConfiguration.Validate(Camera("provider=hullcam", "source=existing-hullcam", "camera=C", "position=0,0,0"));
            // A second INTEGRATION node under the same preset is refused as a duplicate block,
            // even though its own content is empty.
            var twice = Camera(); twice.AddNode("INTEGRATION");
            Assert.Equal("Duplicate INTEGRATION block", Rejects(() => IntegrationConfiguration.Validate(twice)));
            // Copying the CAMERA node yields two cameras sharing a slot; the same message prefix
            // is used for a slot containing a space, so one check covers both format and
            // uniqueness.
            var duplicate = Camera(); duplicate.GetNode("INTEGRATION").AddNode(Configuration.Copy(duplicate.GetNode("INTEGRATION").GetNode("CAMERA")));
            Assert.StartsWith("Invalid or duplicate camera slot", Rejects(() => IntegrationConfiguration.Validate(duplicate)));
            Assert.StartsWith("Invalid or duplicate camera slot", BadCamera("slot=Ext Cam"));
            Assert.Equal("Reserved RPM virtual camera slot", BadCamera("slot=CurrentReferenceDockingPortCamera"));
            Assert.StartsWith("Unknown camera provider", BadCamera("provider=mas"));
            Assert.StartsWith("Unknown camera source", BadCamera("source=remote"));
            // "yes" is refused for enabled, although "false" was accepted above.
            Assert.Equal("Invalid camera enabled flag", BadCamera("enabled=yes"));
            Assert.Contains("camera", BadCamera("source=existing-rpm"));
            // A HullCam provider cannot use an RPM existing source. An existing HullCam accepts a
            // zero position but is refused a rotation, here a 90° turn about y.
            Assert.StartsWith("Choose a HullCam source", BadCamera("provider=hullcam", "source=existing-rpm", "camera=C"));
            Assert.StartsWith("Existing HullCam position", BadCamera("provider=hullcam", "source=existing-hullcam", "camera=C", "rotation=0,0.7071068,0,0.7071068"));
        }

        [Fact]
        public void EvaValidateRules()
        {
            // Starts every case from a valid EVA block: one port from NewPort at the origin facing
            // forward, and one ladder with id ladder-1 and scale 0.4,2,0.3. The caller then
            // mutates the EVA node before validation, so each case breaks a single rule.
            ConfigNode Eva(Action<ConfigNode> change)
            {
                var snapshot = new ConfigNode("UIVA_PRESET"); var eva = snapshot.AddNode("EVA");
                eva.AddNode(EVAConfiguration.NewPort(Vector3.zero, Vector3.forward));
                var ladder = eva.AddNode("LADDER"); ladder.AddValue("id", "ladder-1"); ladder.AddValue("scale", "0.4,2,0.3");
                change(eva); return snapshot;
            }
            string Bad(Action<ConfigNode> change) => Rejects(() => EVAConfiguration.Validate(Eva(change)));
            EVAConfiguration.Validate(Eva(e => { }));
            var twice = Eva(e => { }); twice.AddNode("EVA");
            Assert.Equal("Duplicate EVA block", Rejects(() => EVAConfiguration.Validate(twice)));
            // A port with its HATCH removed is rejected.
            Assert.Equal("Each EVA port requires one HATCH", Bad(e => e.GetNode("PORT").RemoveNodes("HATCH")));
            Assert.Equal("Invalid EVA boarding flag", Bad(e => e.GetNode("PORT").SetValue("boarding", "no", true)));
            Assert.StartsWith("EVA Hatch and Exit", Bad(e => e.GetNode("PORT").GetNode("EXIT").AddValue("scale", "2,2,2")));
            // IDs must be unique across ports and ladders. Giving the port the ladder's id fails
            // and names that id, and an id with a space fails the same check.
            Assert.Equal("Invalid or duplicate EVA ID: ladder-1", Bad(e => e.GetNode("PORT").SetValue("id", "ladder-1", true)));
            Assert.StartsWith("Invalid or duplicate EVA ID", Bad(e => e.GetNode("LADDER").SetValue("id", "a b", true)));
            // A ladder 21 high breaks a dimension limit that the default height of 2 satisfies; a
            // zero axis is reported as a non-positive scale instead.
            Assert.StartsWith("Ladder dimensions", Bad(e => e.GetNode("LADDER").SetValue("scale", "0.4,21,0.3", true)));
            Assert.Equal("Scale must be positive", Bad(e => e.GetNode("LADDER").SetValue("scale", "0,1,1", true)));
        }

        [Fact]
        public void CameraResolveSourcesAndSlots()
        {
            // Adds a DockCam transform under the part's model so it can act both as an existing
            // RPM camera and as an occupied slot name.
            Part part = Game.Part("examplePod");
            Transform model = part.transform.Find("model");
            new GameObject("DockCam").transform.SetParent(model, false);
            ConfigNode Cam(params string[] kv) => Camera(kv).GetNode("INTEGRATION").GetNode("CAMERA");
            // A local source anchors to the model transform and keeps the given position; the
            // quaternion (0, 0.7071068, 0, 0.7071068) is 90° about y, compared to two decimals.
            CameraPlacement local = CameraPlacement.Resolve(part, Cam("position=1,2,3", "rotation=0,0.7071068,0,0.7071068"));
            Assert.Same(model, local.Anchor);
            Assert.Equal(new Vector3(1, 2, 3), local.Position);
            Assert.Equal(90f, local.Rotation.eulerAngles.y, 2);
            Assert.StartsWith("Unknown camera source", Rejects(() => CameraPlacement.Resolve(part, Cam("source=elsewhere"))));
            Assert.StartsWith("Local model anchor not found", Rejects(() => CameraPlacement.Resolve(part, Cam("anchor=Nowhere"))));
            // An existing-rpm source anchors on the named camera transform and stays editable
            // while the slot differs from that camera.
            CameraPlacement rpm = CameraPlacement.Resolve(part, Cam("source=existing-rpm", "camera=DockCam", "position=1,0,0"));
            Assert.Equal("DockCam", rpm.Anchor.name);
            Assert.False(rpm.ReadOnly);
            // With a predicate that matches DockCam as the third argument, the RPM camera is
            // treated as missing.
            Assert.StartsWith("RPM camera source missing", Rejects(() => CameraPlacement.Resolve(part, Cam("source=existing-rpm", "camera=DockCam"), t => t.name == "DockCam")));
            // A local camera cannot take a slot that an existing transform already uses.
            Assert.Equal("Camera slot already occupied: DockCam", Rejects(() => CameraPlacement.Resolve(part, Cam("slot=DockCam"))));
            // When slot and camera name the same transform, that RPM camera is reused read-only
            // and the requested position is dropped, giving zero.
            CameraPlacement reused = CameraPlacement.Resolve(part, Cam("slot=DockCam", "source=existing-rpm", "camera=DockCam", "position=1,0,0"));
            Assert.True(reused.ReusedRPM && reused.ReadOnly);
            Assert.Equal(Vector3.zero, reused.Position);
            // A HullCam provider with a local source may use the occupied slot name without error.
            CameraPlacement.Resolve(part, Cam("slot=DockCam", "provider=hullcam", "source=local"));
            Assert.StartsWith("HullCam source missing", Rejects(() => CameraPlacement.Resolve(part, Cam("source=existing-hullcam", "camera=H"))));
            // The duplicate ExtCam1 in the first list yields a single entry, and ExtCam2 from the
            // second list is skipped, so the choices are ExtCam1 then ExtCam3.
            Assert.Equal(new[] { "ExtCam1", "ExtCam3" }, CameraPlacement.SlotChoices(new[] { "ExtCam1", "ExtCam1" }, new[] { "ExtCam2" }));
        }

        /// <summary>
        /// Loads the part into the fixture, starts a new edit session from it with the library's
        /// ExamplePodSpace internal, and returns the session data as a snapshot.
        /// </summary>
        static ConfigNode PodSnapshot(string part)
        {
            Game.Part(part);
            return new EditSession(EditSession.New(part, PresetStore.Library.Internals["ExamplePodSpace"])).Data;
        }

        [Fact]
        public void ExportWritesRequirements()
        {
            ConfigNode snapshot = PodSnapshot("examplePod");
            // The added PROP_ADD forces the export to list ExampleGauge among the required props.
            snapshot.GetNode("UIVA_LAYOUT").AddNode("PROP_ADD").AddValue("name", "ExampleGauge");
            // Exporting under the name con writes preset-con.cfg, so a reserved Windows device
            // name gains the preset- prefix.
            Catalog.Export(snapshot, "con");
            ConfigNode doc = ConfigNode.Load(Path.Combine(Catalog.UserDirectory, "preset-con.cfg"));
            ConfigNode req = doc.GetNode("UIVA_REQUIREMENTS");
            Assert.Equal("ExamplePodSpace", req.GetValue("internal"));
            Assert.Equal("Example/Spaces/spaces/INTERNAL", req.GetValue("source"));
            // Required props are listed gauge first. The third carries the camera transform it
            // needs, and the first carries the RPM plugin method it calls.
            Assert.Equal(new[] { "ExampleGauge", "ExampleSwitch", "ExampleScreen" }, req.GetNodes("PROP").Select(n => n.GetValue("name")));
            Assert.Equal("ExampleDockingCam", req.GetNodes("PROP")[2].GetNode("CAMERA_REF").GetValue("transform"));
            ConfigNode plugin = req.GetNodes("PROP")[0].GetNode("PLUGIN_REF");
            Assert.Equal("JSIInternalRPMButtons:GetSASState", plugin.GetValue("name") + ":" + plugin.GetValue("method"));
            // The preset's layout reference must equal the exported layout id.
            Assert.Equal(doc.GetNode("UIVA_LAYOUT").GetValue("id"), doc.GetNode("UIVA_PRESET").GetValue("layout"));
            snapshot.RemoveNodes("UIVA_LAYOUT");
            Assert.Equal("Missing layout", Rejects(() => Catalog.Export(snapshot, "x")));
        }

        [Fact]
        public void SnapshotRetargetsAndForksIds()
        {
            ConfigNode snapshot = PodSnapshot("examplePod");
            // Wraps the snapshot as a file document; ownsIVA is added so the test can see Snapshot
            // strip it.
            ConfigNode doc = Catalog.Document(snapshot);
            doc.GetNode("UIVA_PRESET").AddValue("ownsIVA", "true");
            // Snapshotting onto the same part keeps the preset id.
            ConfigNode same = PresetFile.Snapshot(doc, PresetStore.Library, "examplePod", 1);
            Assert.Equal(snapshot.GetValue("id"), same.GetValue("id"));
            Assert.False(same.HasValue("ownsIVA"));
            // Retargeting to another part forks the ids. The layout id reuses the new preset id's
            // suffix after "user.preset.", prefixed with "user.layout.".
            ConfigNode other = PresetFile.Snapshot(doc, PresetStore.Library, "exampleCabin", 2);
            Assert.Equal("exampleCabin", other.GetValue("part"));
            Assert.NotEqual(snapshot.GetValue("id"), other.GetValue("id"));
            Assert.Equal(other.GetNode("UIVA_LAYOUT").GetValue("id"), other.GetValue("layout"));
            Assert.Equal("user.layout." + other.GetValue("id").Substring("user.preset.".Length), other.GetValue("layout"));
            Assert.False(PresetStore.Library.Presets.ContainsKey(snapshot.GetValue("id")));
            // A second UIVA_PRESET node makes the file ambiguous and is rejected.
            doc.AddNode(Configuration.Copy(doc.GetNode("UIVA_PRESET")));
            Assert.Equal("File must contain exactly one UIVA_PRESET", Rejects(() => PresetFile.Snapshot(doc, PresetStore.Library, "examplePod", 1)));
        }

        [Fact]
        public void PresetInfoAndFilenames()
        {
            // CRLF, CR and LF each encode to <br>; decoding yields LF only.
            Assert.Equal("a<br>b<br>c<br>d", PresetInfo.EncodeDescription("a\r\nb\rc\nd"));
            Assert.Equal("a\nb", PresetInfo.DecodeDescription(PresetInfo.EncodeDescription("a\r\nb")));
            // The title is the file name with its directory, trailing dot and trailing spaces
            // removed; a null author becomes empty text.
            ConfigNode meta = PresetInfo.WithMetadata(new ConfigNode("UIVA_PRESET"), "dir/My Preset. ", null, "one\ntwo");
            Assert.Equal("My Preset", meta.GetValue("title"));
            Assert.Equal("", meta.GetValue("author"));
            Assert.Equal("one<br>two", meta.GetValue("description"));
            // A name with nothing usable falls back to my-iva.cfg, an existing extension keeps its
            // case, and the reserved name LPT1 gets the preset- prefix.
            Assert.Equal("my-iva.cfg", Catalog.NormalizeFilename(" ... "));
            Assert.Equal("x.CFG", Catalog.NormalizeFilename("x.CFG"));
            Assert.Equal("preset-LPT1.cfg", Catalog.NormalizeFilename("LPT1.cfg"));
        }

        [Fact]
        public void AtomicWriteKeepsThreeBackups()
        {
            string dir = Path.Combine(Game.Root, "atomic"), path = Path.Combine(dir, "f.cfg");
            // The pauses keep each write's backup name distinct. Write 0 has nothing to back up
            // and writes 1 to 4 back up values 0 to 3, so keeping the newest three leaves 1, 2 and
            // 3.
            for (int i = 0; i < 5; i++) { PresetStore.AtomicWrite(path, "A\n{\n n = " + i + "\n}\n"); Thread.Sleep(5); }
            Assert.Contains("n = 4", File.ReadAllText(path));
            string[] backups = Directory.GetFiles(dir, "f.cfg.*.bak").OrderBy(f => f).ToArray();
            // Backup names sort in write order; the third line of each file holds its n value.
            Assert.Equal(new[] { "n = 1", "n = 2", "n = 3" }, backups.Select(b => File.ReadAllText(b).Split('\n')[2].Trim()));
            // Text with no parsable node is refused before the target is replaced: the file still
            // holds n = 4 and no .tmp file remains.
            Assert.Throws<FormatException>(() => PresetStore.AtomicWrite(path, "// nothing"));
            Assert.Contains("n = 4", File.ReadAllText(path));
            Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
            // Two files are planted. The one whose suffix is not stamp-shaped is kept, while the
            // stamp-shaped one sorts oldest and is pruned, leaving three real backups plus the
            // kept file.
            File.WriteAllText(path + ".2024.bak", ""); File.WriteAllText(path + ".00000000000000000.bak", "");
            PresetStore.PruneBackups(path);
            Assert.True(File.Exists(path + ".2024.bak"));
            Assert.False(File.Exists(path + ".00000000000000000.bak"));
            Assert.Equal(4, Directory.GetFiles(dir, "f.cfg.*.bak").Length);
        }
    }
}
