// Stand-in for KSP's vessels, editor ship, crew snapshots and flight globals (Assembly-CSharp); not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Vessel : MonoBehaviour
{
    public bool loaded;
    public List<Part> parts = new List<Part>();
    public Callback OnJustAboutToBeDestroyed;

    void OnDestroy()
    {
        OnJustAboutToBeDestroyed?.Invoke();
        FlightGlobals.Vessels.Remove(this);
    }
}

public class FlightGlobals : MonoBehaviour
{
    static readonly string[] names = { "Jebediah Kerman", "Bill Kerman", "Bob Kerman", "Valentina Kerman" };
    public static List<Vessel> Vessels { get; } = new List<Vessel>();

    // With saved, a saved vessel's PART node is loaded: each MODULE node goes to its module before the modules start.
    public static Vessel Launch(string partName, int crew, ConfigNode saved = null)
    {
        var info = EditorLogic.Info(partName);
        var part = Compiler.BuildPart(info, false);
        if (crew < 0 || crew > part.CrewCapacity) { DestroyImmediate(part.gameObject); throw new ArgumentException("Crew " + crew + " does not fit CrewCapacity " + part.CrewCapacity + " of " + partName); }
        var vessel = new GameObject(info.title).AddComponent<Vessel>();
        part.transform.SetParent(vessel.transform, false);
        part.vessel = vessel;
        vessel.parts.Add(part);
        for (int i = 0; i < crew; i++)
            part.protoModuleCrew.Add(new ProtoCrewMember(ProtoCrewMember.KerbalType.Crew, i < names.Length ? names[i] : "Kerbal " + (i + 1) + " Kerman") { gender = i == 3 ? ProtoCrewMember.Gender.Female : ProtoCrewMember.Gender.Male });
        part.gameObject.SetActive(true);
        int index = 0;
        foreach (var node in saved?.GetNodes("MODULE") ?? new ConfigNode[0]) part.LoadModule(node, ref index);
        vessel.loaded = true;
        part.StartModules(PartModule.StartState.PreLaunch);
        Vessels.Add(vessel);
        part.SpawnIVA();
        return vessel;
    }
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public ShipConstruct ship = new ShipConstruct();
    public static List<Part> SortedShipList => fetch == null ? new List<Part>() : fetch.ship.parts.ToList();

    internal static AvailablePart Info(string partName) => PartLoader.LoadedPartsList.FirstOrDefault(p => p.name == partName) ?? throw new ArgumentException("Unknown part " + partName);

    public static void Begin(params string[] partNames)
    {
        var infos = partNames.Select(Info).ToArray();
        if (fetch != null) DestroyImmediate(fetch.gameObject);
        fetch = new GameObject("EditorLogic").AddComponent<EditorLogic>();
        foreach (var info in infos)
        {
            var part = Compiler.BuildPart(info, false);
            part.transform.SetParent(fetch.transform, false);
            part.gameObject.SetActive(true);
            part.StartModules(PartModule.StartState.Editor);
            fetch.ship.parts.Add(part);
        }
    }
}

public class ProtoPartSnapshot
{
    public string partName;
    public List<ProtoPartModuleSnapshot> modules = new List<ProtoPartModuleSnapshot>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ProtoPartSnapshot(Part PartRef)
    {
        partName = PartRef.partInfo.name;
        foreach (var module in PartRef.Modules) modules.Add(new ProtoPartModuleSnapshot(module));
    }

    /// <summary>
    /// Only the part name and its MODULE nodes are written here, while KSP's ProtoPartSnapshot.Save
    /// also writes the part's identifiers, position, attachment, resources and crew.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ConfigNode node)
    {
        node.AddValue("name", partName);
        foreach (var module in modules) module.Save(node.AddNode("MODULE"));
    }
}

public class ProtoPartModuleSnapshot
{
    public string moduleName;
    public PartModule moduleRef;
    public ConfigNode moduleValues = new ConfigNode("MODULE");

    public ProtoPartModuleSnapshot(PartModule module)
    {
        moduleRef = module;
        moduleName = module.moduleName;
        module.Save(moduleValues);
    }

    public void Save(ConfigNode node) => moduleValues.CopyTo(node);
}
