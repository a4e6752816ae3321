// Stand-in for Reviva's IVA switch part module (Reviva.dll); not the real add-on.
using System.Runtime.CompilerServices;

namespace Reviva
{
    public class ModuleIVASwitch : PartModule
    {
        [KSPField] public string internalName = "";
        public bool needUpdate;
        public bool updateConfig;

        // New DATA (from a B9 subtype switch) is checked on the next frame.
        public override void OnLoad(ConfigNode node) { updateConfig = true; }

        void Update()
        {
            if (updateConfig)
            {
                updateConfig = false;
                if (HasInternalNameChanged()) { UpdateInternalConfig(); needUpdate = HighLogic.LoadedSceneIsFlight; }
            }
            if (needUpdate) DoIVASwitch();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetRequiredInternalName() => internalName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasInternalNameChanged()
        {
            string required = GetRequiredInternalName();
            return !string.IsNullOrEmpty(required) && required != part.partInfo.internalConfig?.GetValue("name");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInternalConfig()
        {
            var node = new ConfigNode("INTERNAL");
            node.AddValue("name", GetRequiredInternalName());
            part.partInfo = new AvailablePart(part.partInfo);
            part.partInfo.internalConfig = node;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoIVASwitch()
        {
            needUpdate = false;
            part.DespawnIVA();
            part.CreateInternalModel();
            part.SpawnIVA();
        }
    }
}
