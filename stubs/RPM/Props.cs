// Stand-in for RasterPropMonitor's prop modules, text mesh and camera selectors (RasterPropMonitor.dll); not the real add-on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JSI
{
    public class ConfigNodeHolder { public ConfigNode Node; }

    public class LabelBatchInfo
    {
        internal string labelText = "", variable, transformName;
        // "TEXT <=0:0.0=> $&$ VARIABLE": the format before $&$ (<= => stand for braces), the variable after.
        public void OnLoad(ConfigNode node)
        {
            string[] parts = (node.GetValue("labelText") ?? "").Split(new[] { "$&$" }, StringSplitOptions.None);
            labelText = parts[0].Trim().Replace("<=", "{").Replace("=>", "}");
            variable = parts.Length > 1 ? parts[1].Trim() : null;
            transformName = node.GetValue("transformName");
        }
    }

    public class JSILabel : InternalModule
    {
        JSITextMesh textObj;
        ConfigNodeHolder moduleConfig;
        LabelBatchInfo batchInfo;
        Func<double> del;
        RasterPropMonitorComputer rpmComp;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnLoad(ConfigNode node)
        {
            moduleConfig = new ConfigNodeHolder { Node = node };
            batchInfo = new LabelBatchInfo();
            batchInfo.OnLoad(node);
            Transform at = transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == batchInfo.transformName) ?? transform;
            Transform existing = at.Find("JSILabelText");
            textObj = existing != null ? existing.GetComponent<JSITextMesh>() : null;
            if (textObj == null)
            {
                var go = new GameObject("JSILabelText");
                go.transform.SetParent(at, false);
                textObj = go.AddComponent<JSITextMesh>();
            }
            textObj.text = batchInfo.labelText;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            if (HighLogic.LoadedSceneIsEditor) return;
            rpmComp = RasterPropMonitorComputer.FindFromProp(internalProp);
            string variable = batchInfo?.variable;
            // Only PLUGIN_ variables get a value in this stub; RasterPropMonitor's labels also
            // resolve its built-in variables by name.
            if (rpmComp != null && variable != null && variable.StartsWith("PLUGIN_"))
                del = rpmComp.GetMethod(variable.Substring(7), internalProp, typeof(Func<double>)) as Func<double>;
            Show();
        }

        void Update() { if (del != null) Show(); }

        void Show() { if (textObj != null) textObj.text = del == null ? batchInfo.labelText : string.Format(batchInfo.labelText, del()); }

        void OnDestroy() { del = null; rpmComp = null; }
    }

    public class JSITextMesh : MonoBehaviour
    {
        MeshRenderer meshRenderer_;
        MeshFilter meshFilter_;
        Mesh mesh;
        string text_ = "";
        float characterSize_ = 0.01f;
        public string text { get => text_; set { text_ = value ?? ""; Rebuild(); } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake()
        {
            meshRenderer_ = GetComponent<MeshRenderer>();
            if (meshRenderer_ == null) meshRenderer_ = gameObject.AddComponent<MeshRenderer>();
            meshFilter_ = GetComponent<MeshFilter>();
            if (meshFilter_ == null) meshFilter_ = gameObject.AddComponent<MeshFilter>();
            if (meshRenderer_.sharedMaterial == null) meshRenderer_.sharedMaterial = new Material(JUtil.LoadInternalShader("RPM/JSILabel"));
            Rebuild();
        }

        // One quad per character along +X, characterSize wide and high.
        void Rebuild()
        {
            if (meshFilter_ == null) return;
            if (mesh == null) mesh = new Mesh { name = "JSITextMesh" };
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int i = 0; i < text_.Length; i++)
            {
                if (char.IsWhiteSpace(text_[i])) continue;
                int k = v.Count;
                float x = i * characterSize_, s = characterSize_;
                // The quads carry no UVs or glyphs here; RasterPropMonitor's text mesh builds them
                // from a font's glyphs.
                v.Add(new Vector3(x, 0, 0)); v.Add(new Vector3(x, s, 0)); v.Add(new Vector3(x + s, s, 0)); v.Add(new Vector3(x + s, 0, 0));
                t.AddRange(new[] { k, k + 1, k + 2, k, k + 2, k + 3 });
            }
            mesh.triangles = new int[0];
            mesh.vertices = v.ToArray();
            mesh.triangles = t.ToArray();
            meshFilter_.sharedMesh = mesh;
        }
    }

    public static class JUtil
    {
        /// <summary>
        /// Uses Shader.Find here; RasterPropMonitor takes its shaders from the ones it loaded from
        /// its own asset bundle.
        /// </summary>
        public static Shader LoadInternalShader(string name) => name.StartsWith("RPM/") ? Shader.Find(name) : null;
    }

    public class CallbackAnimationSet : MonoBehaviour
    {
        /// <summary>
        /// Empty in this stub; RasterPropMonitor's set reads its variable, thresholds and animation
        /// from the node.
        /// </summary>
        public void Load(ConfigNode node, InternalProp prop) { }
    }

    public class JSICallbackAnimator : InternalModule
    {
        List<CallbackAnimationSet> variableSets = new List<CallbackAnimationSet>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnLoad(ConfigNode node)
        {
            foreach (ConfigNode set in node.GetNodes("VARIABLESET"))
            {
                var s = gameObject.AddComponent<CallbackAnimationSet>();
                s.Load(set, internalProp);
                variableSets.Add(s);
            }
        }
    }

    public class JSIExternalCameraSelector : PartModule
    {
        [KSPField] public string cameraIDPrefix = "ExtCam";
        [KSPField] public int current = 1;

        // The selected camera's transform, on the part's model.
        public override void OnStart(StartState state)
        {
            string name = cameraIDPrefix + current;
            if (part.FindModelTransform(name) == null) new GameObject(name).transform.SetParent(part.transform.Find("model"), false);
        }
    }

    public class FlyingCamera
    {
        GameObject cameraObject;
        public FlyingCamera(Transform at) { cameraObject = new GameObject("JSISteerableCamera"); cameraObject.transform.SetParent(at, false); cameraObject.AddComponent<Camera>(); }
        public void CleanupCameraObjects() { if (cameraObject != null) UnityEngine.Object.Destroy(cameraObject); cameraObject = null; }
    }

    public class JSISteerableCamera : InternalModule
    {
        string cameraTransform;
        FlyingCamera cameraObject;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnLoad(ConfigNode node) { cameraTransform = node.GetValue("cameraTransform"); }

        void Update()
        {
            if (cameraObject != null || string.IsNullOrEmpty(cameraTransform) || internalProp?.part?.vessel == null) return;
            Transform at = internalProp.part.vessel.parts.Select(p => p.FindModelTransform(cameraTransform)).FirstOrDefault(t => t != null);
            if (at != null) cameraObject = new FlyingCamera(at);
        }

        void OnDestroy() { cameraObject?.CleanupCameraObjects(); }
    }
}
