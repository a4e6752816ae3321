// Stand-in for B9PartSwitch's subtype switcher (B9PartSwitch.dll); not the real add-on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace B9PartSwitch
{
    public class ModuleB9PartSwitch : PartModule
    {
        [KSPField] public string moduleID = "";
        [KSPField] public string switcherDescription = "Subtype";
        [KSPField] public string switcherDescriptionPlural = "Subtypes";
        [KSPField] public string uiGroupName;
        [KSPField] public string uiGroupDisplayName;
        [KSPField] public bool switchInFlight;
        [KSPField] public bool affectDragCubes = true;
        [KSPField] public bool affectFARVoxels = true;
        public List<PartSubtype> subtypes = new List<PartSubtype>();
        public int currentSubtypeIndex;
        public string currentSubtypeTitle;

        PartSubtype Current => currentSubtypeIndex >= 0 && currentSubtypeIndex < subtypes.Count ? subtypes[currentSubtypeIndex] : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnLoad(ConfigNode node)
        {
            int i = subtypes.FindIndex(s => s.subtypeName == node.GetValue("currentSubtype"));
            if (i >= 0) currentSubtypeIndex = i;
        }

        public override void OnSave(ConfigNode node) { if (Current != null) node.SetValue("currentSubtype", Current.subtypeName, true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStart(StartState state)
        {
            foreach (PartSubtype s in subtypes) s.Setup(this, true);
            if (Current == null) currentSubtypeIndex = 0;
            SetupGUI();
            Current?.Activate(this);
        }

        public void SetupGUI() { currentSubtypeTitle = Current?.title; }

        public void UpdatePartActionWindow() { SetupGUI(); }

        // The player's pick in the part's switcher.
        public void SwitchSubtype(string name)
        {
            int i = subtypes.FindIndex(s => s.subtypeName == name);
            if (i < 0) throw new ArgumentException("No subtype " + name + " in " + moduleID);
            if (HighLogic.LoadedSceneIsFlight && !switchInFlight) throw new InvalidOperationException(moduleID + " cannot switch in flight");
            Current?.DeactivateOnSwitch();
            currentSubtypeIndex = i;
            Current.Activate(this);
            UpdatePartActionWindow();
        }
    }

    public class PartSubtype
    {
        public string subtypeName, title, descriptionSummary, mirrorSymmetrySubtype;
        public TankType tankType;
        public List<ModuleModifierInfo> moduleModifierInfos = new List<ModuleModifierInfo>();
        ModuleB9PartSwitch parent;

        /// <summary>
        /// This stub only records the parent here and ignores displayWarnings. B9PartSwitch checks
        /// the subtype's setup at this point and logs warnings when asked.
        /// </summary>
        public void Setup(ModuleB9PartSwitch parent, bool displayWarnings) { this.parent = parent; }

        /// <summary>
        /// In this stub, activation only reloads the modules in moduleModifierInfos. B9PartSwitch
        /// subtypes also switch transforms, nodes, resources, mass and cost, which this stub does
        /// none of.
        /// </summary>
        internal void Activate(ModuleB9PartSwitch parent)
        {
            this.parent = parent;
            foreach (ModuleModifierInfo m in moduleModifierInfos) ModuleModifierInfo.Load(m.Module(parent.part), m.dataNode);
        }

        // Puts the modules this subtype changed back to their part-config state.
        public void DeactivateOnSwitch()
        {
            if (parent == null) return;
            foreach (ModuleModifierInfo m in moduleModifierInfos)
            {
                PartModule module = m.Module(parent.part);
                ConfigNode prefab = module == null ? null : new ModuleMatcher(m.identifierNode).FindPrefabNode(module);
                if (prefab != null) ModuleModifierInfo.Load(module, prefab);
            }
        }
    }

    public class ModuleModifierInfo
    {
        public ConfigNode identifierNode, dataNode;
        static readonly MethodInfo load = typeof(PartModule).GetMethod("Load", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(ConfigNode) }, null);
        // The game's PartModule.Load(ConfigNode): KSPFields, then OnLoad.
        internal static void Load(PartModule module, ConfigNode node) { if (module != null) load.Invoke(module, new object[] { node }); }
        internal PartModule Module(Part part) => part.Modules.Cast<PartModule>().FirstOrDefault(m => m.moduleName == identifierNode.GetValue("name"));
    }

    public class ModuleMatcher
    {
        readonly ConfigNode identifier;
        public ModuleMatcher(ConfigNode identifier) { this.identifier = identifier; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigNode FindPrefabNode(PartModule module) =>
            module.part.partInfo?.partConfig?.GetNodes("MODULE").FirstOrDefault(n => n.GetValue("name") == identifier.GetValue("name"));
    }

    public class TankType { }

    public static class B9TankSettings
    {
        public static TankType StructuralTankType { get; } = new TankType();
    }
}
