// Stand-in for the Unity engine's meshes, renderers, cameras, lights, colliders and textures (UnityEngine.dll); draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        public Bounds bounds { get; private set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        /// <summary>
        /// Indices are stored without checking, unlike Unity, which refuses triangles that point
        /// past the vertex count.
        /// </summary>
        public int[] triangles { get => (int[])tris.Clone(); set { tris = (int[])(value ?? new int[0]).Clone(); RecalculateBounds(); } }
        public int vertexCount => verts.Length;

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// This is empty in the stub, whereas Unity computes vertex normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { }

        internal void CopyFrom(Mesh source) { verts = source.verts; tris = source.tris; bounds = source.bounds; }
    }

    static class Primitives
    {
        internal static Mesh Make(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { int i = v.Count; v.Add(a); v.Add(b); v.Add(c); v.Add(d); t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 }); }
            if (type == PrimitiveType.Cube)
            {
                foreach (Quaternion q in new[] { Quaternion.identity, Quaternion.Euler(0, 90, 0), Quaternion.Euler(0, 180, 0), Quaternion.Euler(0, 270, 0), Quaternion.Euler(90, 0, 0), Quaternion.Euler(-90, 0, 0) })
                    Quad(q * new Vector3(-.5f, -.5f, -.5f), q * new Vector3(-.5f, .5f, -.5f), q * new Vector3(.5f, .5f, -.5f), q * new Vector3(.5f, -.5f, -.5f));
            }
            else if (type == PrimitiveType.Sphere)
            {
                const int lat = 10, lon = 20;
                Vector3 P(int i, int j) => Quaternion.Euler(0, j * 360f / lon, 0) * (Quaternion.Euler(0, 0, 90f - i * 180f / lat) * new Vector3(.5f, 0, 0));
                for (int i = 0; i < lat; i++) for (int j = 0; j < lon; j++) Quad(P(i, j), P(i, j + 1), P(i + 1, j + 1), P(i + 1, j));
            }
            else
            {
                const int sides = 20;
                Vector3 P(int j, float y) => Quaternion.Euler(0, j * 360f / sides, 0) * new Vector3(.5f, y, 0);
                for (int j = 0; j < sides; j++)
                {
                    Quad(P(j, -1), P(j, 1), P(j + 1, 1), P(j + 1, -1));
                    int c = v.Count; v.Add(new Vector3(0, 1, 0)); v.Add(P(j, 1)); v.Add(P(j + 1, 1)); v.Add(new Vector3(0, -1, 0)); v.Add(P(j + 1, -1)); v.Add(P(j, -1));
                    t.AddRange(new[] { c, c + 2, c + 1, c + 3, c + 5, c + 4 });
                }
            }
            var mesh = new Mesh { name = type.ToString(), vertices = v.ToArray(), triangles = t.ToArray() };
            mesh.RecalculateNormals();
            return mesh;
        }

        internal static Bounds World(Transform t, Bounds local)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            var b = new Bounds(c, Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }
        internal virtual Mesh RenderedMesh => null;
        public Bounds bounds { get { Mesh m = RenderedMesh; return m ? Primitives.World(transform, m.bounds) : new Bounds(transform.position, Vector3.zero); } }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh RenderedMesh => sharedMesh;

        public void BakeMesh(Mesh mesh)
        {
            mesh.CopyFrom(sharedMesh ? sharedMesh : new Mesh());
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // A name that is not known yields a new shader here, while Unity returns null for a
            // shader it cannot find.
            if (!shaders.TryGetValue(name, out Shader s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; foreach (var p in source.textures) textures[p.Key] = p.Value; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => textures["_MainTex"] = value; }
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        /// <summary>
        /// _Color and _MainTex are reported as present for every shader, whereas Unity answers from
        /// the properties the material's shader declares.
        /// </summary>
        public bool HasProperty(string name) => name == "_Color" || name == "_MainTex" || textures.ContainsKey(name);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; }
                return white;
            }
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// This does nothing in the stub, while Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        /// <summary>
        /// Nothing is allocated in the stub and the call always returns true.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    /// <summary>
    /// Unlike Unity's CameraClearFlags, this stub has no Nothing member, which is 4 in Unity.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        float? fixedAspect;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            fixedAspect = other.fixedAspect; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; cullingMask = other.cullingMask;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }

        public float aspect
        {
            get => fixedAspect ?? (targetTexture ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height);
            set => fixedAspect = value;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 d = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(d.x / (d.z * tan * aspect) * 0.5f + 0.5f, d.y / (d.z * tan) * 0.5f + 0.5f, d.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            float tan = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            Vector3 local = new Vector3((position.x * 2 - 1) * tan * aspect, (position.y * 2 - 1) * tan, 1);
            Vector3 dir = transform.rotation * local;
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }

        /// <summary>
        /// Only onPreCull is raised here, and nothing is drawn, whereas Unity renders the scene and
        /// raises its other render callbacks.
        /// </summary>
        public void Render() { onPreCull?.Invoke(this); }
    }

    /// <summary>
    /// Unlike Unity's LightType, this stub has no Spot member, which is 0 in Unity, and no area
    /// types.
    /// </summary>
    public enum LightType { Directional = 1, Point = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class SphereCollider : Collider { }

    public sealed class CapsuleCollider : Collider { }
}
