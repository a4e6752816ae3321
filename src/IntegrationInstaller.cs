/*
 * Runs once at the main menu, installs the RPM, MAS, EVA and Reviva integrations in that order,
 * sharing one Harmony instance among all but MAS, then destroys its object.
 */
using HarmonyLib;
using UnityEngine;

namespace UniversalIVAEditor
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class IntegrationInstaller : MonoBehaviour
    {
        public void Awake()
        {
            var harmony = new Harmony("local.universalivaeditor");
            RPMProviderBootstrap.Install(harmony);
            MASBootstrap.Install();
            EVAEntryBinding.Install(harmony);
            RevivaIntegration.Install(harmony);
            Destroy(gameObject);
        }
    }
}
