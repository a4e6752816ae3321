/*
 * Checks the RPM and HullCam integration. A shared editor script builds a preset on exampleCamPod
 * with two cameras and several RPM props, then launches it. The host tests append flight commands
 * and read the printed status lines. Unit tests cover HullCam binding names, the provider list
 * helper, module lookup with its policy table, and collection of a prop's plugin and camera
 * requirements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    [Collection("Game")]
    public class RpmCameraTests
    {
        /// <summary>
        /// ExtCam1 is switched from the Existing HullCam option, shown once, to reuse the RPM
        /// camera ExampleExtCam1 with an offset and a 90° yaw. ExtCam2 becomes a HullCam-switched
        /// camera in slot nose with its own position and 10° pitch. Three RPM props are placed and
        /// the RPM label is duplicated before applying and flying.
        /// </summary>
        static readonly string[] Preset =
        {
            "editor exampleCamPod", "launcher", "click exampleCamPod", "click Debug", "click Camera",
            "click ExtCam1", "click Add camera", "click Advanced", "click Existing HullCam", "show", "click Existing RPM", "click Use ExampleExtCam1",
            "type UIVA:camera:ExtCam1:position 0.1,0.2,0.3", "type UIVA:camera:ExtCam1:rotation degrees 0,90,0", "click Update camera",
            "click ExtCam2", "click Add camera", "click HullCam switching",
            "type UIVA:camera:ExtCam2:slot nose", "type UIVA:camera:ExtCam2:position 0,0.5,0.2", "type UIVA:camera:ExtCam2:rotation degrees 10,0,0", "click Update camera",
            "click Props", "click ExampleFlapLabel", "click ExampleCabinLightSwitch", "click ExampleRadioLight",
            "click Placed", "click [0] ExampleRPMLabel", "click Duplicate", "click Apply for Part", "click Close", "flight exampleCamPod 1",
        };

        /// <summary>
        /// Each run starts a fresh host with rpm, hullcam and far and replays the whole editor
        /// script before the flight commands.
        /// </summary>
        static string Run(params string[] flight) { var all = new List<string>(Preset); all.AddRange(flight); return new HostSession("rpm,hullcam,far").Run(all.ToArray()); }

        [Fact]
        public void J19_RpmProvidersLookupsHullCamSwitchAndLabels()
        {
            // Activates the nose camera through its RPM action and queries the FAR flap method,
            // then advances a frame before printing the part.
            string output = Run("rpm UIVAHullCam_nose:SetActive Action<bool> true", "rpm JSIFAR:GetFlapSetting", "frame", "part");
            Assert.Contains("JSIInternalRPMButtons | Connected / flight unverified | RPM provider instance available", output);
            Assert.Contains("Method JSIFAR:GetFlapSetting | Connected / flight unverified | RPM resolved delegate", output);
            // Slot nose becomes camera UIVA_nose with action UIVAHullCam_nose; activating it
            // leaves the part's own ExampleHullCam inactive.
            Assert.Contains("Method UIVAHullCam_nose:SetActive | Connected / flight unverified | HullCam native action/state delegate bound", output);
            Assert.Contains("hullcam UIVA_nose on exampleCamPod active=True", output);
            Assert.Contains("hullcam ExampleHullCam on exampleCamPod active=False", output);
            Assert.Contains("label #6 text=\"CABIN\" material=True", output);
            Assert.Contains("label #3 text=\"FLAPS 0\"", output);
            Assert.Contains("ExampleFlapLabel JSIFAR surfaces | Available / flight unverified", output);
            Assert.Contains("ExampleCabinLightSwitch JSIInternalRPMButtons ButtonCabinLightsState | Available / flight unverified", output);
            // A prop whose plugin is missing is reported, not treated as a failure of the run.
            Assert.Contains("ExampleRadioLight JSIChatterer | Not installed / incompatible API", output);
        }

        [Fact]
        public void J21_CameraAnchorsHullCamModuleAndSave()
        {
            // Saves, then undocks the part onto a new vessel and rechecks the anchors and camera
            // switching there.
            string output = Run("modify", "save", "undock", "part", "rpm UIVAHullCam_nose:SetActive Action<bool> true");
            Assert.Contains("Use ExampleHullCam", output);
            // The save section runs from the save prompt to the undock prompt.
            string save = output.Substring(output.IndexOf("> save")), undocked = output.Substring(output.IndexOf("> undock"));
            save = save.Substring(0, save.Length - undocked.Length);
            Assert.Contains("name = MuMechModuleHullCameraZoom", save);
            // MuMechModuleHullCameraZoom itself contains "MuMechModuleHullCamera", so a count of
            // one means the zoom module is the only such entry in the save.
            Assert.Equal(1, save.Split(new[] { "MuMechModuleHullCamera" }, StringSplitOptions.None).Length - 1);
            // After the part moves to a new vessel (and the emptied one goes), each anchor and the owned camera are there once and still switch.
            Assert.Contains("ExampleExtCam1 local (0,0,0) (0,0,0) (1,1,1) world (0,0,0) (0,0,0)\n    ExtCam1 local (0.1,0.2,0.3) (0,90,0)", undocked);
            // Counts of one show that the anchor and the camera were not added again when the part
            // moved to the new vessel.
            Assert.Equal(1, undocked.Split(new[] { "UIVA_Anchor_nose local (0,0.5,0.2) (10,0,0)" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(1, undocked.Split(new[] { "hullcam UIVA_nose transform=UIVA_Anchor_nose position (0,0,0) forward (0,0,1)" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("hullcam UIVA_nose on exampleCamPod active=True", undocked);
        }

        [Fact]
        public void HullCamBindingSlotAndTryBind()
        {
            // HullcamVDS maps to an empty slot, a UIVAHullCam_ name yields the text after the
            // prefix, and an empty suffix or any other name gives null.
            Assert.Equal("", HullCamBinding.Slot("HullcamVDS"));
            Assert.Equal("nose", HullCamBinding.Slot("UIVAHullCam_nose"));
            Assert.Null(HullCamBinding.Slot("UIVAHullCam_"));
            Assert.Null(HullCamBinding.Slot("JSIFAR"));
            var part = new GameObject("p").AddComponent<Part>();
            // False marks names that are not HullCam bindings, including a UIVAHullCam name with
            // no method. True means the name is one, even when binding fails, as on this bare part
            // with no delegate and an error.
            Assert.False(HullCamBinding.TryBind(part, "JSIFAR:GetFlapSetting", typeof(Func<double>), out _, out _));
            Assert.False(HullCamBinding.TryBind(part, "UIVAHullCam_nose", typeof(Action<bool>), out _, out _));
            Assert.True(HullCamBinding.TryBind(part, "UIVAHullCam_nose:SetActive", typeof(Action<bool>), out Delegate fn, out string error));
            Assert.Null(fn);
            Assert.StartsWith("Choose one HullCam switching binding", error);
        }


        [Fact]
        public void ProviderRegistryAddMissing()
        {
            // An existing element of the requested type is returned without calling the factory.
            // Otherwise the factory's result is appended and returned, and a null or wrongly typed
            // result throws without changing the list.
            IList list = new ArrayList { "a" };
            Assert.Same(list[0], ProviderRegistry.AddMissing(list, typeof(string), () => throw new Exception("not called")));
            object made = ProviderRegistry.AddMissing(list, typeof(Version), () => new Version(1, 2));
            Assert.Equal(2, list.Count);
            Assert.Same(made, list[1]);
            Assert.Throws<InvalidOperationException>(() => ProviderRegistry.AddMissing(list, typeof(Uri), () => "x"));
            Assert.Throws<InvalidOperationException>(() => ProviderRegistry.AddMissing(list, typeof(Uri), () => null));
            Assert.Equal(2, list.Count);
        }

        [Fact]
        public void PropModuleConfigurationResolveAndPolicy()
        {
            // Resolve picks the module by index and checks its name, accepting JSILabel for
            // JSI.JSILabel, and returns a copy. A different name or an index out of range throws
            // FormatException.
            var prop = new ConfigNode("PROP");
            prop.AddNode("MODULE").AddValue("name", "JSILabel");
            prop.AddNode("MODULE").AddValue("name", "JSI.JSICallbackAnimator");
            ConfigNode label = PropModuleConfiguration.Resolve(prop, 0, "JSI.JSILabel");
            Assert.Equal("JSILabel", label.GetValue("name"));
            Assert.NotSame(prop.GetNodes("MODULE")[0], label);
            Assert.Equal("JSI.JSICallbackAnimator", PropModuleConfiguration.Resolve(prop, 1, "JSI.JSICallbackAnimator").GetValue("name"));
            Assert.Contains("identity changed", Assert.Throws<FormatException>(() => PropModuleConfiguration.Resolve(prop, 1, "JSI.JSILabel")).Message);
            Assert.Throws<FormatException>(() => PropModuleConfiguration.Resolve(prop, 2, "JSI.JSILabel"));
            Assert.Throws<FormatException>(() => PropModuleConfiguration.Resolve(prop, -1, "JSI.JSILabel"));
            // The flag changes the category only for some modules: the action group switch is
            // config-holder with it and preserve without it, and unknown modules are preserved.
            Assert.Equal("loading-only", PropModuleConfiguration.Policy("FreeIva.HatchConfig", true));
            Assert.Equal("label", PropModuleConfiguration.Policy("JSI.JSILabel", false));
            Assert.Equal("callback", PropModuleConfiguration.Policy("JSI.JSICallbackAnimator", true));
            Assert.Equal("config-holder", PropModuleConfiguration.Policy("JSI.JSIActionGroupSwitch", true));
            Assert.Equal("preserve", PropModuleConfiguration.Policy("JSI.JSIActionGroupSwitch", false));
            Assert.Equal("preserve", PropModuleConfiguration.Policy("Other.Module", true));
        }

        [Fact]
        public void PropIntegrationRequirements()
        {
            // Requirements come from PLUGIN_ references in label text, from PLUGINACTION nodes,
            // and from cameraTransform lists split on '|' into one CAMERA_REF per name; a prop
            // with no modules yields nothing.
            var prop = new ConfigNode("PROP");
            ConfigNode module = prop.AddNode("MODULE");
            module.AddValue("name", "JSILabel");
            module.AddValue("labelText", "FLAPS <=0=> $&$ PLUGIN_JSIFAR:GetFlapSetting");
            ConfigNode action = module.AddNode("PLUGINACTION");
            action.AddValue("name", "JSIInternalRPMButtons"); action.AddValue("actionMethod", "ButtonCabinLights");
            prop.AddNode("MODULE").AddValue("cameraTransform", "CamA | CamB");
            var found = new List<ConfigNode>(PropIntegration.Requirements(prop));
            Assert.Equal(new[] { "CamA", "CamB" }, found.FindAll(n => n.name == "CAMERA_REF").ConvertAll(n => n.GetValue("transform")));
            Assert.Contains(found, n => n.GetValue("name") == "JSIFAR");
            Assert.Contains(found, n => n.GetValue("name") == "JSIInternalRPMButtons" && n.GetValue("actionMethod") == "ButtonCabinLights");
            Assert.Empty(PropIntegration.Requirements(new ConfigNode("PROP")));
        }
    }
}
