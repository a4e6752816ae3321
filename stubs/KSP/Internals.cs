// Stand-in for KSP's IVA classes (Assembly-CSharp): internal models, props, their modules, seats, the IVA camera and kerbals; not the real game.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InternalProp : MonoBehaviour
{
    Part owner;
    int moduleNodes;
    public string propName;
    public int propID;
    public bool hasModel;
    public InternalModel internalModel;
    public List<InternalModule> internalModules = new List<InternalModule>();
    public Part part { get => internalModel == null || internalModel == this ? owner : internalModel.part; set => owner = value; }

    public InternalModule AddModule(ConfigNode node)
    {
        int id = moduleNodes++;
        var type = Compiler.ModuleType(node.GetValue("name"), typeof(InternalModule));
        if (type == null) { Debug.LogWarning("Cannot find InternalModule '" + node.GetValue("name") + "'"); return null; }
        var module = (InternalModule)gameObject.AddComponent(type);
        module.internalProp = this;
        module.moduleID = id;
        internalModules.Add(module);
        Compiler.LoadFields(module, node);
        module.OnLoad(node);
        if (module is InternalSeat seat && internalModel != null && internalModel == this) internalModel.seats.Add(seat);
        return module;
    }

    public Transform FindModelTransform(string childName) => Compiler.Find(transform, childName).FirstOrDefault();
}

public class InternalModel : InternalProp
{
    public string internalName;
    public ConfigNode internalConfig;
    public List<InternalProp> props = new List<InternalProp>();
    public List<InternalSeat> seats = new List<InternalSeat>();

    public InternalProp AddProp(ConfigNode node)
    {
        string name = node.GetValue("name");
        if (name == null || !PartLoader.Instance.propConfigs.TryGetValue(name, out var def)) { Debug.LogWarning("Cannot find prop '" + name + "'"); return null; }
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.SetParent(transform, false);
        Compiler.Place(go.transform, node);
        var prop = Compiler.MakeProp(go, def, this, node);
        prop.propID = props.Count;
        props.Add(prop);
        go.SetActive(true);
        return prop;
    }

    public InternalModule AddPropModule(ConfigNode node) => AddModule(node);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(Part p)
    {
        part = p;
        internalModel = this;
        foreach (var prop in props) prop.internalModel = this;
        foreach (var crew in p.protoModuleCrew)
        {
            if (crew.seat != null && crew.seat.internalModel == this && crew.KerbalRef != null) continue;
            var seat = seats.FirstOrDefault(s => !s.taken);
            if (seat == null) { Debug.LogWarning("No free seat for " + crew.name + " in " + internalName); continue; }
            seat.Seat(crew);
        }
    }
}

public class InternalModule : MonoBehaviour
{
    public InternalProp internalProp;
    public int moduleID;
    public InternalModel internalModel => internalProp == null ? null : internalProp.internalModel;
    public Part part => internalProp == null ? null : internalProp.part;
    void Awake() => OnAwake();
    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
}

public class InternalSeat : InternalModule
{
    [KSPField] public string seatTransformName = "";
    [KSPField] public Vector3 kerbalEyeOffset = Vector3.zero;
    [KSPField] public Vector3 kerbalOffset = Vector3.zero;
    [KSPField] public Vector3 kerbalScale = Vector3.one;
    public Transform seatTransform;
    public bool taken;
    public ProtoCrewMember crew;
    public Kerbal kerbalRef;

    public override void OnLoad(ConfigNode node) => seatTransform = internalModel == null ? null : internalModel.FindModelTransform(seatTransformName);

    internal void Seat(ProtoCrewMember member)
    {
        var kerbal = AssetBase.BuildKerbal(member.GetKerbalIVAName());
        kerbal.name = member.name;
        var t = kerbal.transform;
        t.SetParent(seatTransform != null ? seatTransform : internalModel.transform, false);
        t.localPosition = kerbalOffset;
        t.localScale = Vector3.Scale(t.localScale, kerbalScale);
        var offset = kerbalEyeOffset;
        if (member.gender == ProtoCrewMember.Gender.Female)
            offset = offset * GameSettings.FEMALE_EYE_OFFSET_SCALE + new Vector3(GameSettings.FEMALE_EYE_OFFSET_X, GameSettings.FEMALE_EYE_OFFSET_Y, GameSettings.FEMALE_EYE_OFFSET_Z);
        kerbal.eyeInitialPos = kerbal.eyeTransform.localPosition;
        kerbal.capturedInitial = true;
        kerbal.eyeTransform.localPosition = kerbal.eyeInitialPos + offset;
        kerbal.InPart = part;
        taken = true; crew = member; kerbalRef = kerbal;
        member.seat = this; member.KerbalRef = kerbal;
    }
}

public class InternalCamera : MonoBehaviour
{
    static InternalCamera instance;
    public static InternalCamera Instance => instance != null ? instance : (instance = new GameObject("InternalCamera").AddComponent<InternalCamera>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTransform(Transform parentTransform, bool resetCamera)
    {
        transform.SetParent(parentTransform, false);
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
    }
}

public class Kerbal : MonoBehaviour
{
    public Transform eyeTransform;
    public Vector3 eyeInitialPos;
    public bool capturedInitial;
    public Part InPart;
}

public class ProtoCrewMember
{
    public enum KerbalType { Crew }
    public enum Gender { Male, Female }
    public string name;
    public Gender gender;
    public InternalSeat seat;
    public Kerbal KerbalRef;

    /// <summary>
    /// The KerbalType is ignored here, unlike KSP's ProtoCrewMember, which stores it as the crew
    /// member's type.
    /// </summary>
    public ProtoCrewMember(KerbalType type, string name = "Kerbal") { this.name = name; }
    public string GetKerbalIVAName() => gender == Gender.Female ? "kerbalFemaleIVA" : "kerbalMaleIVA";
}

public class AssetBase : MonoBehaviour
{
    static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

    /// <summary>
    /// Only the two IVA kerbal names give a prefab here. It is a bare object with a head and an eye
    /// transform, built on first use. KSP's AssetBase returns the kerbal models it has loaded.
    /// </summary>
    public static GameObject GetPrefab(string name)
    {
        if (name != "kerbalMaleIVA" && name != "kerbalFemaleIVA") return null;
        if (prefabs.TryGetValue(name, out var found) && found != null) return found;
        var go = BuildKerbal(name).gameObject;
        go.SetActive(false);
        DontDestroyOnLoad(go);
        return prefabs[name] = go;
    }

    internal static Kerbal BuildKerbal(string name)
    {
        var kerbal = new GameObject(name).AddComponent<Kerbal>();
        var head = new GameObject("head").transform;
        head.SetParent(kerbal.transform, false);
        head.localPosition = new Vector3(0, .45f, 0);
        kerbal.eyeTransform = new GameObject("eye").transform;
        kerbal.eyeTransform.SetParent(head, false);
        kerbal.eyeTransform.localPosition = new Vector3(0, .12f, .1f);
        return kerbal;
    }
}
