/*
 * Draws a set of handles over a target transform through a separate overlay camera, and hit-tests
 * screen points against the same handle shapes without colliders. The handles are arrows with
 * plane squares in mode 0, rings in mode 1, and cube-tipped shafts in other modes. Configure must
 * run before Render and Pick. It rebuilds geometry when the mode changes, sizes the handles to a
 * fixed pixel size, and places the root in a frame where the target sits three units in front of a
 * camera at the origin. Render draws only the gizmo layer over the finished image, and Pick
 * projects the handle shapes into a screen rect to find the nearest handle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UniversalIVAEditor {
    /// <summary>
    /// Handle ids are shared by Build, Configure and Pick: 0, 1 and 2 are the x, y and z axes, 3 to
    /// 5 are the mode 0 plane squares that leave out that axis, and 6 is the mode 2 centre cube.
    /// </summary>
    public sealed class GizmoController : IDisposable {
        /// <summary>
        /// Every gizmo object is put on this layer, and the overlay camera culls everything else.
        /// </summary>
        const int Layer = 29;
        GameObject root;
        Camera overlay;
        public int Mode;
        public Transform Target;
        public float Size;
        /// <summary>
        /// Set by Configure to the target's rotation in local space or in mode 2, and to world
        /// alignment otherwise; Axis and the root rotation both use it.
        /// </summary>
        public Quaternion Basis;
        public Vector3 Origin => Target.position;
        readonly List<Mesh> meshes = new List<Mesh>();
        readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Renderers grouped by handle id so Configure can recolour a whole handle at once.
        /// </summary>
        readonly Dictionary<int, List<Renderer>> handles = new Dictionary<int, List<Renderer>>();
        /// <summary>
        /// -1 matches no mode, so the first Configure with a target always builds; Dispose resets
        /// it to force a rebuild.
        /// </summary>
        int builtMode = -1;
        /// <summary>
        /// Returns the world direction of an axis under the current Basis: 0 is x, 1 is y, and any
        /// other value is z.
        /// </summary>
        public Vector3 Axis(int index) => Basis * (index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward);

        public void Configure(Transform target, int mode, bool local, Camera camera, float height, int hover, int active) {
            Target = target; Mode = mode;
            // A null target hides the overlay but keeps the built objects for reuse.
            if (target == null) {
                if (root) root.SetActive(false);
                return;
            }
            if (root == null) {
                root = new GameObject("UIVA_GizmoOverlay");
                root.layer = Layer;
            }
            // Geometry is rebuilt only on a mode change; placement and colours are updated on
            // every call.
            if (builtMode != mode) Build(mode);
            Basis = local || mode == 2 ? target.rotation : Quaternion.identity;
            // Uses depth along the view direction, not straight-line distance, so it matches the
            // perspective divide.
            float distance = Vector3.Dot(target.position - camera.transform.position, camera.transform.forward);
            // Gives the world size that spans 90 pixels at that depth: the visible height there is
            // distance times 2 tan(fov/2), divided by the pixel height. Distance 2, fov 60 and
            // height 1080 give 2 * 2 * 0.577 / 1080 * 90, about 0.19.
            Size = Mathf.Max(0.00001f, distance * 2.0f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f) * 90f / Mathf.Max(1f, height));
            // A target behind or inside the near plane hides the gizmo, which also makes Render
            // and Pick return early.
            root.SetActive(distance > camera.nearClipPlane);
            // The overlay camera sits at the origin with no rotation. The target's camera-relative
            // offset is rotated into that view space and scaled so its depth becomes 3. Scaling
            // the handles by the same factor keeps their projected size unchanged, and keeps them
            // well inside the overlay's 0.01 to 100 clip range.
            float frustumScale = 3f / Mathf.Max(distance, 0.00001f);
            root.transform.position = Quaternion.Inverse(camera.transform.rotation) *
                (target.position - camera.transform.position) * frustumScale;
            root.transform.rotation = Quaternion.Inverse(camera.transform.rotation) * Basis;
            root.transform.localScale = Vector3.one * Size * frustumScale;
            foreach (KeyValuePair<int, List<Renderer>> item in handles) {
                // Ids are coloured red, green or blue by id modulo 3, so planes 3 to 5 take their
                // axis colour. Id 6 is tested first because 6 modulo 3 would give red.
                Color color = item.Key == 6 ? Color.white : item.Key % 3 == 0 ? new Color(1, 0.22f, 0.18f) : item.Key % 3 == 1 ? new Color(0.2f, 0.85f, 0.3f) : new Color(0.2f, 0.55f, 1);
                if (item.Key == hover || item.Key == active) color = new Color(1, 0.85f, 0.15f);
                // Each renderer has its own material from Add, so this recolours only that handle.
                foreach (Renderer r in item.Value) r.sharedMaterial.color = color;
            }
        }

        public void Render(Camera camera) {
            if (root == null || !root.activeSelf) return;
            // The camera is created disabled and is drawn only by the explicit Render call below.
            if (overlay == null) {
                overlay = new GameObject("UIVA_GizmoCamera").AddComponent<Camera>();
                overlay.enabled = false;
            }
            // The copy takes the scene camera's field of view, aspect and other settings so the
            // projection matches what Configure and Pick assume. Position and rotation are then
            // reset to the origin frame the root was placed in.
            overlay.CopyFrom(camera);
            overlay.transform.position = Vector3.zero;
            overlay.transform.rotation = Quaternion.identity;
            overlay.nearClipPlane = 0.01f; overlay.farClipPlane = 100f;
            // Disabled again after the copy so Unity never draws it in its own camera loop.
            overlay.enabled = false;
            // Clearing only depth draws the handles over the already rendered image and in front
            // of all scene geometry.
            overlay.clearFlags = CameraClearFlags.Depth;
            overlay.cullingMask = 1 << Layer;
            overlay.targetTexture = camera.targetTexture;
            overlay.Render();
        }

        /// <summary>
        /// Places go under the root on the gizmo layer and gives its renderer a fresh Unlit/Color
        /// material under the handle id. The material is kept in materials so Build and Dispose can
        /// destroy it.
        /// </summary>
        void Add(GameObject go, int handle, Vector3 position, Quaternion rotation, Vector3 scale) {
            go.layer = Layer;
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = position; go.transform.localRotation = rotation; go.transform.localScale = scale;
            // The overlay cannot move the KSP click volumes out of our way, so no pickable collider
            // belongs in the source hierarchy. The picker handles every gizmo surface below.
            Collider collider = go.GetComponent<Collider>(); if (collider) UnityEngine.Object.DestroyImmediate(collider);
            Material material = new Material(Shader.Find("Unlit/Color")); materials.Add(material);
            Renderer renderer = go.GetComponent<Renderer>(); renderer.sharedMaterial = material;
            if (!handles.ContainsKey(handle)) handles[handle] = new List<Renderer>();
            handles[handle].Add(renderer);
        }

        /// <summary>
        /// Wraps a shared mesh in an object with a renderer so Add can find and colour it.
        /// </summary>
        GameObject MeshObject(Mesh mesh) { GameObject o = new GameObject("Gizmo mesh"); o.AddComponent<MeshFilter>().sharedMesh = mesh; o.AddComponent<MeshRenderer>(); return o; }
        /// <summary>
        /// Destroys the previous children, materials and meshes first, so repeated mode changes
        /// leave nothing behind.
        /// </summary>
        void Build(int mode) {
            while (root.transform.childCount > 0) UnityEngine.Object.DestroyImmediate(root.transform.GetChild(0).gameObject);
            foreach (Material m in materials) UnityEngine.Object.DestroyImmediate(m);
            foreach (Mesh mesh in meshes) UnityEngine.Object.DestroyImmediate(mesh);
            materials.Clear(); meshes.Clear(); handles.Clear(); builtMode = mode;
            Mesh arrow = null, ringMesh = null;
            if (mode == 1) { ringMesh = Torus(); meshes.Add(ringMesh); }
            if (mode == 0) { arrow = Cone(); meshes.Add(arrow); }
            for (int axis = 0; axis < 3; axis++) {
                Vector3 direction = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
                // Ring, cone and cylinder are all built along local up, so this turns up onto the
                // axis; for a ring it makes the axis the ring's normal.
                Quaternion rot = Quaternion.FromToRotation(Vector3.up, direction);
                if (mode == 1) Add(MeshObject(ringMesh), axis, Vector3.zero, rot, Vector3.one);
                else {
                    // The cylinder primitive is 2 tall, so a y scale of 0.4 centred at 0.4 makes a
                    // shaft from 0 to 0.8. The 0.22 cone starts there and ends at 1.02, the tip
                    // that Pick uses.
                    Add(GameObject.CreatePrimitive(PrimitiveType.Cylinder), axis, direction * 0.4f, rot, new Vector3(0.025f, 0.4f, 0.025f));
                    if (mode == 0) Add(MeshObject(arrow), axis, direction * 0.8f, rot, Vector3.one);
                    else Add(GameObject.CreatePrimitive(PrimitiveType.Cube), axis, direction * 0.95f, Quaternion.identity, Vector3.one * 0.105f);
                }
                if (mode == 0) {
                    // A 0.18 square at 0.28 along the two other axes, 0.012 thick along this axis.
                    // Pick uses the same centre and a half-width of 0.09.
                    Vector3 center = Vector3.one * 0.28f; center[axis] = 0f;
                    Vector3 size = Vector3.one * 0.18f; size[axis] = 0.012f;
                    Add(GameObject.CreatePrimitive(PrimitiveType.Cube), axis + 3, center, Quaternion.identity, size);
                }
            }
            // Only mode 2 has the centre handle, and Pick tests it by distance to the projected
            // origin.
            if (mode == 2) Add(GameObject.CreatePrimitive(PrimitiveType.Cube), 6, Vector3.zero, Quaternion.identity, Vector3.one * 0.13f);
        }

        /// <summary>
        /// Ring sample points for picking, built with the torus's rotation and unit radius. There
        /// are 129 points with the last equal to the first, so 128 segments close each loop.
        /// </summary>
        static readonly Vector3[][] ringPoints = CreateRingPoints();
        static Vector3[][] CreateRingPoints() {
            Vector3[][] result = new Vector3[3][];
            for (int axis = 0; axis < 3; axis++) {
                result[axis] = new Vector3[129];
                Vector3 direction = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
                Quaternion rot = Quaternion.FromToRotation(Vector3.up, direction);
                for (int i = 0; i <= 128; i++) {
                    float a = i * Mathf.PI * 2 / 128f;
                    result[axis][i] = rot * new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                }
            }
            return result;
        }
        readonly Vector2[] pickCorners = new Vector2[4];
        Matrix4x4 pickMatrix;
        Vector2 pickCenter;
        Vector2 pickScale;
        /// <summary>
        /// Maps a root-local point into the rect given to Pick. pickMatrix gives the overlay
        /// view-space point, which is divided by depth and scaled; y is negated so that up in view
        /// space moves up in the rect. (0, 0, 3) lands on the rect centre.
        /// </summary>
        Vector2 Project(Vector3 local) {
            Vector3 p = pickMatrix.MultiplyPoint3x4(local);
            return new Vector2(pickCenter.x + p.x / p.z * pickScale.x, pickCenter.y - p.y / p.z * pickScale.y);
        }
        /// <summary>
        /// Returns the id of the handle near point, or -1. It reads the root transform and Mode
        /// left by the last Configure, so that call must have used the same camera. Axes and rings
        /// win only within 10 pixels, while plane squares and the centre return at once and so
        /// override any axis.
        /// </summary>
        public int Pick(Vector2 point, Rect rect, Camera camera) {
            if (Target == null || root == null || !root.activeSelf) return -1;
            pickMatrix = root.transform.localToWorldMatrix;
            pickCenter = rect.center;
            float tan = Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
            // Gives pixels per unit of x/z and y/z: half the rect divided by the half-view
            // tangent. The x value is also divided by the aspect, because the horizontal tangent
            // is tan times aspect.
            pickScale = new Vector2(rect.width * 0.5f / tan / camera.aspect, rect.height * 0.5f / tan);
            int best = -1; float bestDistance = 10f;
            for (int axis = 0; axis < 3; axis++) {
                Vector3 direction = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
                // Rings are tested as 128 projected segments. Shafts are tested as one segment
                // from 0.12 to the tip, so the area at the very centre picks no axis.
                if (Mode == 1) {
                    Vector2 previous = Project(ringPoints[axis][0]);
                    for (int i = 1; i <= 128; i++) { Vector2 current = Project(ringPoints[axis][i]); float distance = ManipulationMath.ScreenSegmentDistance(point, previous, current); if (distance < bestDistance) { bestDistance = distance; best = axis; } previous = current; }
                } else { float distance = ManipulationMath.ScreenSegmentDistance(point, Project(direction * 0.12f), Project(direction * (Mode == 0 ? 1.02f : 1f))); if (distance < bestDistance) { bestDistance = distance; best = axis; } }
            }
            if (Mode == 0) {
                for (int axis = 0; axis < 3; axis++) {
                    Vector3 center = Vector3.one * 0.28f; center[axis] = 0f;
                    Vector3 b1 = Vector3.zero; b1[(axis + 1) % 3] = 0.09f;
                    Vector3 b2 = Vector3.zero; b2[(axis + 2) % 3] = 0.09f;
                    Vector2[] quad = pickCorners;
                    quad[0] = Project(center - b1 - b2); quad[1] = Project(center + b1 - b2);
                    quad[2] = Project(center + b1 + b2); quad[3] = Project(center - b1 + b2);
                    // The point is inside when every edge's cross product has the sign of the
                    // first. That first value must also exceed 0.01, so a square seen edge-on,
                    // whose projection collapses, can still be hit through the 6-pixel edge
                    // distance.
                    bool inside = true; float sign = 0f;
                    for (int i = 0; i < 4; i++) {
                        Vector2 edge = quad[(i + 1) % 4] - quad[i], toPoint = point - quad[i];
                        float cross = edge.x * toPoint.y - edge.y * toPoint.x;
                        if (i == 0) sign = cross; else if (sign * cross < 0) inside = false;
                    }
                    float radius = float.PositiveInfinity;
                    for (int i = 0; i < 4; i++) radius = Mathf.Min(radius, ManipulationMath.ScreenSegmentDistance(point, quad[i], quad[(i + 1) % 4]));
                    if ((inside && Mathf.Abs(sign) > 0.01f) || radius < 6f) return axis + 3;
                }
            }
            if (Mode == 2 && Vector2.Distance(point, Project(Vector3.zero)) < 12f) return 6;
            return best;
        }

        /// <summary>
        /// Intersects the ray with the plane through origin and returns the hit relative to origin.
        /// It fails with zero when the ray is within 0.00001 of parallel or the plane lies behind
        /// its start. A ray from (0, 5, 0) pointing down, with normal up, gives distance 5 and
        /// point zero.
        /// </summary>
        public static bool RelativePlanePoint(Ray ray, Vector3 origin, Vector3 normal, out Vector3 point) {
            float denominator = Vector3.Dot(normal, ray.direction);
            Vector3 localOrigin = ray.origin - origin;
            if (Mathf.Abs(denominator) > 0.00001f) {
                float distance = -Vector3.Dot(normal, localOrigin) / denominator;
                if (distance >= 0) { point = localOrigin + ray.direction * distance; return true; }
            }
            point = Vector3.zero; return false;
        }

        // The ring/plane overlay camera intentionally has no KSP/Unity colliders (they could steal
        // IVA part clicks). Its editing planes therefore use the same exact ray/plane math as raycasts.
        public static bool PlanePoint(Ray ray, Vector3 origin, Vector3 normal, out Vector3 point) {
            // Plane.Raycast also fails for a parallel ray or a plane behind it; the hit is in
            // world space, and a miss yields origin.
            Plane plane = new Plane(normal, origin);
            float distance;
            if (plane.Raycast(ray, out distance)) { point = ray.GetPoint(distance); return true; }
            point = origin; return false;
        }

        /// <summary>
        /// Builds an arrow head 0.22 tall with base radius 0.075 in 24 slices. The first 72
        /// vertices are side triangles to the apex and the next 72 form a base fan; with no shared
        /// vertices, the recalculated normals are flat per face.
        /// </summary>
        static Mesh Cone() {
            Vector3[] vertices = new Vector3[144]; int[] triangles = new int[144];
            for (int i = 0; i < 24; i++) {
                float a0 = i * Mathf.PI * 2 / 24f, a1 = (i + 1) * Mathf.PI * 2 / 24f;
                vertices[i * 3] = new Vector3(Mathf.Cos(a0) * 0.075f, 0, Mathf.Sin(a0) * 0.075f);
                vertices[i * 3 + 1] = new Vector3(0, 0.22f, 0);
                vertices[i * 3 + 2] = new Vector3(Mathf.Cos(a1) * 0.075f, 0, Mathf.Sin(a1) * 0.075f);
                triangles[i * 3] = i * 3; triangles[i * 3 + 1] = i * 3 + 1; triangles[i * 3 + 2] = i * 3 + 2;
                int b = 72 + i * 3; vertices[b] = Vector3.zero; vertices[b + 1] = vertices[i * 3]; vertices[b + 2] = vertices[i * 3 + 2];
                triangles[b] = b; triangles[b + 1] = b + 1; triangles[b + 2] = b + 2;
            }
            Mesh mesh = new Mesh { name = "UIVA arrow" }; mesh.vertices = vertices; mesh.triangles = triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Builds a ring of radius 1 with a tube of radius 0.014, as a 96 by 8 grid where vertex
        /// ring * 8 + tube lies on that ring. Each cell adds two triangles to the next ring and
        /// tube with wrapping indices, giving 768 vertices and 768 * 6 indices.
        /// </summary>
        static Mesh Torus() {
            Vector3[] vertices = new Vector3[768]; int[] triangles = new int[4608];
            for (int ring = 0; ring < 96; ring++) for (int tube = 0; tube < 8; tube++) {
                    float a = ring * Mathf.PI * 2 / 96f, b = tube * Mathf.PI * 2 / 8f; float radius = 1 + 0.014f * Mathf.Cos(b);
                    vertices[ring * 8 + tube] = new Vector3(Mathf.Cos(a) * radius, 0.014f * Mathf.Sin(b), Mathf.Sin(a) * radius);
                    int t = (ring * 8 + tube) * 6, v = ring * 8 + tube, vr = ((ring + 1) % 96) * 8 + tube, vrt = ((ring + 1) % 96) * 8 + (tube + 1) % 8, vt = ring * 8 + (tube + 1) % 8;
                    triangles[t] = v; triangles[t + 1] = vt; triangles[t + 2] = vr; triangles[t + 3] = vt; triangles[t + 4] = vrt; triangles[t + 5] = vr;
                }
            Mesh mesh = new Mesh { name = "UIVA rotation ring" }; mesh.vertices = vertices; mesh.triangles = triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Destroys the overlay camera, the root with its handles, and every material and mesh. It
        /// then sets root to null and builtMode to -1, so a later Configure recreates and rebuilds
        /// everything.
        /// </summary>
        public void Dispose() {
            if (overlay) { overlay.targetTexture = null; UnityEngine.Object.DestroyImmediate(overlay.gameObject); }
            overlay = null;
            if (root) UnityEngine.Object.DestroyImmediate(root); root = null;
            Target = null; builtMode = -1;
            foreach (Material m in materials) { if (m) UnityEngine.Object.DestroyImmediate(m); }
            materials.Clear();
            foreach (Mesh m in meshes) { if (m) UnityEngine.Object.DestroyImmediate(m); }
            meshes.Clear(); handles.Clear();
        }
    }
}
