// Stand-in for KSP's part loading and parts (Assembly-CSharp): PartLoader prefabs from GameData, AvailablePart, Part, PartModule; not the real game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PartLoader
{
    GameObject holder;
    internal readonly Dictionary<string, ConfigNode> propConfigs = new Dictionary<string, ConfigNode>();
    public static PartLoader Instance { get; } = new PartLoader();
    public List<AvailablePart> parts = new List<AvailablePart>();
    public List<InternalModel> internalParts = new List<InternalModel>();
    public List<InternalProp> internalProps = new List<InternalProp>();
    public static List<AvailablePart> LoadedPartsList => Instance.parts;

    public static InternalModel GetInternalPart(string name) => Instance.internalParts.FirstOrDefault(m => m != null && m.internalName == name);

    public void Compile()
    {
        if (holder != null) UnityEngine.Object.DestroyImmediate(holder);
        holder = new GameObject("PartLoader");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        parts.Clear(); internalParts.Clear(); internalProps.Clear(); propConfigs.Clear();
        foreach (var c in GameDatabase.Instance.GetConfigs("PROP"))
        {
            string name = c.config.GetValue("name");
            if (name == null || propConfigs.ContainsKey(name)) continue;
            propConfigs[name] = c.config;
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            internalProps.Add(Compiler.MakeProp(go, c.config, null, null));
            go.SetActive(true);
        }
        foreach (var c in GameDatabase.Instance.GetConfigs("INTERNAL"))
        {
            if (c.config.GetValue("name") == null) continue;
            var model = Compiler.BuildInternal(c.config);
            model.transform.SetParent(holder.transform, false);
            model.gameObject.SetActive(true);
            internalParts.Add(model);
        }
        foreach (var c in GameDatabase.Instance.GetConfigs("PART"))
        {
            var info = new AvailablePart
            {
                name = c.config.GetValue("name"), title = c.config.GetValue("title") ?? c.config.GetValue("name"),
                partConfig = c.config, internalConfig = Compiler.Copy(c.config.GetNode("INTERNAL") ?? new ConfigNode("INTERNAL"))
            };
            if (info.name == null) continue;
            info.partPrefab = Compiler.BuildPart(info, true);
            info.partPrefab.transform.SetParent(holder.transform, false);
            info.partPrefab.gameObject.SetActive(true);
            parts.Add(info);
        }
    }
}

public class AvailablePart
{
    public string name, title;
    public Part partPrefab;
    public ConfigNode partConfig, internalConfig;
    public AvailablePart() { }
    public AvailablePart(AvailablePart source) { name = source.name; title = source.title; partPrefab = source.partPrefab; partConfig = source.partConfig; internalConfig = source.internalConfig; }
}

public class Part : MonoBehaviour
{
    static uint nextId;
    public AvailablePart partInfo;
    public int CrewCapacity;
    public InternalModel internalModel;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public Vessel vessel;
    public Transform airlock;
    public PartModuleList Modules = new PartModuleList();
    public bool started;
    public uint persistentId = ++nextId;
    PartModule.StartState startState;

    /// <summary>
    /// Does nothing here. In KSP it turns the part's highlight on or off, and with recursive also
    /// on its child parts.
    /// </summary>
    public void SetHighlight(bool active, bool recursive) { }
    public PartModule.StartState GetModuleStartState() => startState;
    public Transform FindModelTransform(string childName) => Compiler.Find(transform, childName).FirstOrDefault();
    public Transform[] FindModelTransforms(string childName) => Compiler.Find(transform, childName).ToArray();
    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();

    public PartModule AddModule(string className, bool forceAwake = false)
    {
        var type = Compiler.ModuleType(className, typeof(PartModule));
        if (type == null) { Debug.LogWarning("Cannot find PartModule '" + className + "'"); return null; }
        var module = (PartModule)gameObject.AddComponent(type);
        module.part = this;
        module.moduleName = type.Name;
        Modules.list.Add(module);
        return module;
    }

    public PartModule AddModule(ConfigNode node, bool forceAwake = false)
    {
        var module = AddModule(node.GetValue("name"), forceAwake);
        module?.Load(node);
        return module;
    }

    public void RemoveModule(PartModule module)
    {
        Modules.list.Remove(module);
        Destroy(module);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PartModule LoadModule(ConfigNode node, ref int moduleIndex)
    {
        string name = node.GetValue("name");
        var module = moduleIndex < Modules.Count && Modules[moduleIndex].moduleName == name ? Modules[moduleIndex] : AddModule(name);
        if (module != null) { module.Load(node); moduleIndex = Modules.list.IndexOf(module); }
        moduleIndex++;
        return module;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeModules()
    {
        foreach (var module in Modules) module.part = this;
    }

    internal void StartModules(PartModule.StartState state)
    {
        startState = state;
        foreach (var module in Modules.ToArray()) module.OnStart(state);
        foreach (var module in Modules.ToArray()) module.OnStartFinished(state);
        started = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnIVA()
    {
        if (internalModel == null) CreateInternalModel();
        if (internalModel != null) internalModel.Initialize(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateInternalModel()
    {
        if (partInfo.internalConfig == null || !partInfo.internalConfig.HasData) return;
        internalModel = AddInternalPart(partInfo.internalConfig);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public InternalModel AddInternalPart(ConfigNode node)
    {
        var prefab = PartLoader.GetInternalPart(node.GetValue("name"));
        if (prefab == null) { Debug.LogError("Cannot find INTERNAL '" + node.GetValue("name") + "'"); return null; }
        var model = Compiler.BuildInternal(prefab.internalConfig);
        model.part = this;
        model.gameObject.SetActive(true);
        internalModel = model;
        return model;
    }

    public void DespawnIVA()
    {
        if (internalModel != null) { internalModel.gameObject.SetActive(false); Destroy(internalModel.gameObject); }
        internalModel = null;
        foreach (var crew in protoModuleCrew) { crew.seat = null; crew.KerbalRef = null; }
    }
}

public class PartModuleList : IEnumerable<PartModule>
{
    internal readonly List<PartModule> list = new List<PartModule>();
    public int Count => list.Count;
    public PartModule this[int index] => list[index];
    public bool Contains(string className) => list.Any(m => m.moduleName == className);
    public IEnumerator<PartModule> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PartModule : MonoBehaviour
{
    /// <summary>
    /// Only three of KSP's start-state flags exist here, so states such as Landed, Splashed or
    /// Orbital are missing.
    /// </summary>
    [Flags]
    public enum StartState { Editor = 1, PreLaunch = 2, Flying = 16 }
    BaseFieldList fields;
    public Part part;
    public string moduleName;
    public bool isEnabled = true;
    public Vessel vessel => part == null ? null : part.vessel;
    public BaseFieldList Fields => fields ?? (fields = new BaseFieldList(this));

    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }

    public void Load(ConfigNode node)
    {
        Compiler.LoadFields(this, node);
        if (bool.TryParse(node.GetValue("isEnabled"), out bool enabledValue)) isEnabled = enabledValue;
        OnLoad(node);
    }

    /// <summary>
    /// KSPField values are not written here, while KSP's PartModule.Save also writes persistent
    /// fields, events and actions.
    /// </summary>
    internal void Save(ConfigNode node)
    {
        node.AddValue("name", moduleName);
        node.AddValue("isEnabled", isEnabled ? "True" : "False");
        OnSave(node);
    }
}

public class BaseField
{
    readonly FieldInfo info;
    internal BaseField(FieldInfo info) { this.info = info; }
    internal string name => info.Name;
    public object GetValue(object host) => info.GetValue(host);
}

public class BaseFieldList
{
    readonly List<BaseField> fields;
    public BaseFieldList(object host) { fields = Compiler.KspFields(host.GetType()).Select(f => new BaseField(f)).ToList(); }
    public BaseField this[string name] => fields.FirstOrDefault(f => f.name == name);
}

public class ModuleCommand : PartModule { }

static class Compiler
{
    internal static IEnumerable<FieldInfo> KspFields(Type type) => type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.IsDefined(typeof(KSPField), true));

    internal static ConfigNode Copy(ConfigNode node) { var copy = new ConfigNode(node.name); node.CopyTo(copy); return copy; }

    internal static Type ModuleType(string name, Type baseType)
    {
        var assemblies = AssemblyLoader.loadedAssemblies.Select(a => a.assembly).Prepend(typeof(Part).Assembly).Distinct();
        foreach (var assembly in assemblies)
        {
            Type[] types;
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var type = types.FirstOrDefault(t => t.Name == name && baseType.IsAssignableFrom(t) && !t.IsAbstract);
            if (type != null) return type;
        }
        return null;
    }

    internal static void LoadFields(object target, ConfigNode node)
    {
        foreach (var field in KspFields(target.GetType()))
        {
            string text = node.GetValue(field.Name);
            if (text == null) continue;
            object value = Parse(text, field.FieldType);
            if (value != null) field.SetValue(target, value);
            else Debug.LogWarning("Cannot parse " + field.Name + " = " + text + " as " + field.FieldType.Name);
        }
    }

    /// <summary>
    /// Only string, bool, int, float and Vector3 fields are read. A field of any other type gets
    /// null, so LoadFields logs a warning and the field keeps its value. KSP also reads types such
    /// as double and Vector2.
    /// </summary>
    static object Parse(string text, Type type)
    {
        var inv = CultureInfo.InvariantCulture;
        try
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type == typeof(int)) return int.Parse(text, inv);
            if (type == typeof(float)) return float.Parse(text, inv);
            if (type == typeof(Vector3)) { var v = Floats(text, 3); return new Vector3(v[0], v[1], v[2]); }
        }
        catch (FormatException) { }
        catch (OverflowException) { }
        return null;
    }

    static float[] Floats(string text, int count)
    {
        var values = text.Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
        if (values.Length != count) throw new FormatException();
        return values;
    }

    internal static void Place(Transform t, ConfigNode node)
    {
        if (node.HasValue("position")) t.localPosition = (Vector3)Parse(node.GetValue("position"), typeof(Vector3));
        if (node.HasValue("rotation"))
        {
            var r = Floats(node.GetValue("rotation"), node.GetValue("rotation").Split(',').Length == 3 ? 3 : 4);
            t.localRotation = r.Length == 3 ? Quaternion.Euler(r[0], r[1], r[2]) : new Quaternion(r[0], r[1], r[2], r[3]);
        }
        if (node.HasValue("scale")) t.localScale = (Vector3)Parse(node.GetValue("scale"), typeof(Vector3));
    }

    internal static IEnumerable<Transform> Find(Transform root, string name)
    {
        if (root.name == name) yield return root;
        foreach (Transform child in root)
            foreach (var t in Find(child, name)) yield return t;
    }

    /// <summary>
    /// Each MODEL node becomes a plain cube named after the last path segment of its model value
    /// and is placed by its position, rotation and scale. KSP instead loads the named mesh from
    /// GameData.
    /// </summary>
    static Transform Models(Transform owner, ConfigNode cfg)
    {
        var model = new GameObject("model").transform;
        model.SetParent(owner, false);
        foreach (var node in cfg.GetNodes("MODEL"))
        {
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = (node.GetValue("model") ?? "model").Split('/').Last();
            cube.transform.SetParent(model, false);
            Place(cube.transform, node);
        }
        return model;
    }

    internal static InternalProp MakeProp(GameObject go, ConfigNode def, InternalModel model, ConfigNode placement)
    {
        go.SetActive(false);
        var prop = go.AddComponent<InternalProp>();
        prop.propName = def.GetValue("name");
        prop.internalModel = model;
        Models(go.transform, def);
        prop.hasModel = def.HasNode("MODEL");
        foreach (var node in def.GetNodes("MODULE")) prop.AddModule(node);
        if (placement != null) foreach (var node in placement.GetNodes("MODULE")) prop.AddModule(node);
        return prop;
    }

    internal static InternalModel BuildInternal(ConfigNode cfg)
    {
        var go = new GameObject(cfg.GetValue("name"));
        go.SetActive(false);
        var model = go.AddComponent<InternalModel>();
        model.internalName = model.propName = cfg.GetValue("name");
        model.internalConfig = cfg;
        model.internalModel = model;
        var modelRoot = Models(go.transform, cfg);
        model.hasModel = cfg.HasNode("MODEL");
        int seat = 0;
        foreach (var node in cfg.GetNodes("MODULE").Where(n => n.GetValue("name") == "InternalSeat"))
        {
            string name = node.GetValue("seatTransformName");
            if (!string.IsNullOrEmpty(name) && model.FindModelTransform(name) == null)
            {
                var t = new GameObject(name).transform;
                t.SetParent(modelRoot, false);
                t.localPosition = new Vector3(.6f * seat, 0, 0);
            }
            seat++;
        }
        foreach (var node in cfg.GetNodes("MODULE")) model.AddModule(node);
        foreach (var node in cfg.GetNodes("PROP")) model.AddProp(node);
        return model;
    }

    internal static Part BuildPart(AvailablePart info, bool prefab)
    {
        var go = new GameObject(info.name);
        go.SetActive(false);
        var part = go.AddComponent<Part>();
        part.partInfo = info;
        int.TryParse(info.partConfig.GetValue("CrewCapacity"), out part.CrewCapacity);
        Models(go.transform, info.partConfig);
        var nodes = info.partConfig.GetNodes("MODULE");
        if (prefab) { foreach (var node in nodes) part.AddModule(node); return part; }
        foreach (var node in nodes) { var module = part.AddModule(node.GetValue("name")); if (module != null) LoadFields(module, node); }
        int index = 0;
        foreach (var node in nodes) part.LoadModule(node, ref index);
        part.InitializeModules();
        return part;
    }
}
