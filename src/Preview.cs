/*
 * Builds an offscreen copy of a part's internal model with its edited and added props, seat
 * markers, an exterior overlay, and camera and EVA markers, then renders it through a private
 * camera into a RenderTexture. Build must run first: it clears earlier state, copies the
 * hierarchy, and fills Items, Warnings and UnavailableEdits. It then creates the camera, lights
 * and marker items that the other methods depend on. Orbit, Pan, Zoom, Focus and SeatView change
 * the shared pivot, yaw, pitch, distance and seatRotation values that Render reads. Pick,
 * PickCamera and PickEVA turn a point inside a screen Rect into an Item, and Dispose or the next
 * Build destroys everything that was generated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using static UniversalIVAEditor.Log;
namespace UniversalIVAEditor
{
    public sealed class Preview : IDisposable
    {
        /// <summary>
        /// One selectable entry: a source prop edit, an added prop, a seat, a camera or an EVA
        /// point. The frame, basis and offset fields are set only for camera and EVA items.
        /// </summary>
        public sealed class Item
        {
            public Transform Transform;
            public ConfigNode Node;
            public string Label;
            public Bounds Bounds;
            /// <summary>
            /// Camera and EVA items are left out of bounds picking in Pick and have their own
            /// pickers.
            /// </summary>
            public bool CameraItem;
            public bool EVAItem;
            public bool ReadOnly;
            public string Error;
            /// <summary>
            /// For camera items, CameraOffset and CameraOffsetRotation hold the gap between the
            /// resolved placement and the node's own values, so UpdateCamera reproduces the
            /// resolved pose while the node is unchanged and follows later edits on top of it.
            /// </summary>
            public Matrix4x4 CameraFrame;
            public Quaternion CameraBasis;
            public Quaternion CameraOffsetRotation;
            public Vector3 CameraOffset;
        }
        /// <summary>
        /// Seat marker materials are created here and destroyed in Clear, because they are not
        /// children of root.
        /// </summary>
        readonly List<Material> materials = new List<Material>();
        readonly PropVisualFactory visuals = new PropVisualFactory();
        public readonly List<Item> Items = new List<Item>();
        public readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Layout nodes that are kept in the data but cannot be previewed or edited individually.
        /// </summary>
        public readonly List<ConfigNode> UnavailableEdits = new List<ConfigNode>();
        GameObject root, external;
        Transform group;
        Camera camera;
        RenderTexture image;
        Vector3 pivot;
        /// <summary>
        /// Orbit state read by Render. The camera starts 3 units from the pivot at a 10 degree
        /// pitch.
        /// </summary>
        float yaw, distance = 3f, pitch = 10f;
        /// <summary>
        /// When set, replaces the pitch and yaw rotation in Render. Orbit and Focus clear it.
        /// </summary>
        Quaternion? seatRotation;
        Part owner;
        /// <summary>
        /// Every preview object, the camera's culling mask and both lights use this layer, so the
        /// camera sees only preview objects and the lights touch nothing else.
        /// </summary>
        const int Layer = 30;
        /// <summary>
        /// Root of the copied exterior. Camera and EVA anchors use it in place of the real part
        /// transform.
        /// </summary>
        Transform partFrame;
        public RenderTexture Image => image;

        public void Build(EditSession session, Catalog catalog, Part part)
        {
            // Clearing first means a rebuild never mixes with old objects. If the internal model
            // is missing, the preview stays empty after the throw below.
            Clear();
            owner = part;
            root = new GameObject("UIVA_Preview");
            root.transform.position = new Vector3(0f, -10000f, 0f);
            root.layer = Layer;
            var layout = session.Layout;
            var iva = PartLoader.GetInternalPart(layout.GetValue("internal"));
            if (iva == null) throw new InvalidOperationException("Internal model is not loaded");
            var basis = new GameObject("IVA source basis").transform;
            basis.SetParent(root.transform, false);
            // The basis takes the root scale derived from the IVA, and the layout group sits under
            // it. Everything that follows is placed in the group's frame.
            basis.localScale = LayoutCoordinates.RootScale(iva.transform.localScale);
            basis.gameObject.layer = Layer;
            group = LayoutCoordinates.CreateGroup(basis);
            group.gameObject.layer = Layer;
            var model = new GameObject("Original IVA model").transform;
            model.SetParent(group, false);
            // Maps each source transform to its copy. Looking up map[child.parent] works because
            // GetComponentsInChildren lists parents before their children.
            var map = new Dictionary<Transform, Transform> { { iva.transform, model } };
            foreach (var child in iva.GetComponentsInChildren<Transform>(true))
            {
                if (child == iva.transform) continue;
                var copy = new GameObject(child.name).transform;
                copy.SetParent(map[child.parent], false);
                copy.localPosition = child.localPosition;
                copy.localRotation = child.localRotation;
                copy.localScale = child.localScale;
                copy.gameObject.layer = Layer;
                // Preserve inactive model hierarchies instead of changing their authored availability.
                copy.gameObject.SetActive(child.gameObject.activeSelf);
                map[child] = copy;
                visuals.Geometry(child.gameObject, copy.gameObject, false);
            }
            visuals.Geometry(iva.gameObject, model.gameObject, false);
            // Bindings link source props to their index and hierarchy path. Problems found while
            // binding go straight into Warnings.
            var bindings = LayoutEngine.Bindings(iva, catalog.Internals[layout.GetValue("internal")], Warnings.Add);
            FreeIvaCompatibility.ReconnectPaths(layout, catalog.Internals[layout.GetValue("internal")], bindings);
            var placements = new Dictionary<ConfigNode, Transform>();
            // First pass: flags saved PROP_EDIT nodes whose index matches no bound prop.
            // FreeIVA-missing nodes are skipped here and warned about further down.
            foreach (var edit in layout.GetNodes("PROP_EDIT").Where(n => !FreeIvaCompatibility.Missing(n)))
            {
                if (!bindings.Any(b => b.Index.ToString() == edit.GetValue("index")))
                {
                    UnavailableEdits.Add(edit);
                    Warnings.Add("Saved edit [" + edit.GetValue("index") + "] cannot be previewed; editing data retained; restore the source or remove this edit before Apply.");
                }
            }
            foreach (var binding in bindings)
            {
                // A saved path that differs from the binding's path means the source hierarchy
                // changed. That prop stays as an unedited copy and is not selectable.
                var node = session.ExistingProp(binding.Index, catalog.Internals[layout.GetValue("internal")]);
                if (node.HasValue("path") && node.GetValue("path") != binding.Path)
                {
                    UnavailableEdits.Add(node);
                    Warnings.Add(binding.Name + ": saved hierarchy changed; original retained, individual editing unavailable");
                    continue;
                }
                // A saved PROP_EDIT without a path cannot be checked, so it is skipped. Any other
                // node without a path gets the binding's path stamped on it.
                if (!node.HasValue("path"))
                {
                    if (layout.GetNodes("PROP_EDIT").Contains(node))
                    {
                        UnavailableEdits.Add(node);
                        Warnings.Add(binding.Name + ": saved edit has no hierarchy identity; original retained");
                        continue;
                    }
                    node.AddValue("path", binding.Path);
                }
                // Delta applies the node's edit to the copied prop and returns the transform that
                // becomes the Item. Props marked deleted are hidden and not listed.
                var transform = LayoutEngine.Delta(map[binding.Prop.transform], node);
                if (node.GetValue("delete") == "true") transform.gameObject.SetActive(false);
                else Items.Add(new Item { Transform = transform, Node = node, Label = "[" + binding.Index + "] " + binding.Name });
            }
            foreach (var missing in layout.GetNodes("PROP_EDIT").Concat(layout.GetNodes("PROP_ADD")).Where(FreeIvaCompatibility.Missing))
                Warnings.Add("FreeIVA source prop unavailable; edit retained for reinstall: " + missing.GetValue("name"));
            // Added props: FreeIVA-missing ones are skipped (already warned), optional ones absent
            // from the catalog are warned and kept, and an unknown prototype makes the node
            // unavailable.
            foreach (var add in layout.GetNodes("PROP_ADD"))
            {
                if (FreeIvaCompatibility.Missing(add)) continue;
                if (FreeIvaCompatibility.Optional(add) && !catalog.Props.ContainsKey(add.GetValue("name")))
                {
                    Warnings.Add("Optional FreeIVA prop unavailable; placement retained: " + add.GetValue("name"));
                    continue;
                }
                var prototype = PartLoader.Instance.internalProps.FirstOrDefault(p => p.propName == add.GetValue("name"));
                if (prototype == null)
                {
                    UnavailableEdits.Add(add);
                    Warnings.Add("Missing added prop: " + add.GetValue("name") + "; editing data retained");
                    continue;
                }
                // The placeholder starts under group. A clone is moved under the copy of its
                // source's parent so that its local values mean the same as the source's.
                var placeholder = new GameObject("Added placement").transform;
                placeholder.SetParent(group, false);
                Transform transform;
                if (add.HasValue("cloneIndex"))
                {
                    var source = bindings.FirstOrDefault(b => b.Index.ToString() == add.GetValue("cloneIndex"));
                    if (source == null) { UnavailableEdits.Add(add); Warnings.Add("Cannot preview cloned prop: " + add.GetValue("name") + "; editing data retained"); continue; }
                    placeholder.SetParent(map[source.Prop.transform.parent], false);
                    var copy = visuals.CopyTree(source.Prop.transform, placeholder, false, null);
                    // A clone has no constructor-created neutral variants.
                    // Normalize its copied switches without touching other props.
                    PreviewNeutralPose.Apply(source.Prop, t => LayoutEngine.At(copy, LayoutEngine.Path(source.Prop.transform, t)), Warnings.Add);
                    transform = LayoutEngine.Delta(copy, add);
                    UnityEngine.Object.DestroyImmediate(placeholder.gameObject.GetComponent<Renderer>());
                }
                else
                {
                    // Non-clones copy the prototype under the placeholder, and the placeholder
                    // takes the node's transform. A warning is added when no active renderer gives
                    // bounds.
                    var copy = visuals.CopyProp(prototype.transform, placeholder, Warnings.Add);
                    Configuration.ApplyTransform(placeholder, add);
                    Bounds bounds; int visualCount;
                    if (!PropVisualFactory.Bounds(placeholder, out bounds, out visualCount))
                        Warnings.Add("Added Prop has no active renderable mesh: " + add.GetValue("name"));
                    Log.Trace("Added preview Prop=" + add.GetValue("name") + " sourceActive=" + prototype.gameObject.activeSelf + " copyActive=" + copy.gameObject.activeSelf + " renderers=" + visualCount);
                    transform = placeholder;
                }
                Items.Add(new Item { Transform = transform, Node = add, Label = "+ " + add.GetValue("name") });
            }
            // Each seat gets a collider-free sphere of size 0.12 under an anchor that carries the
            // seat transform. The anchor is the Item, so moving it moves the sphere.
            foreach (var seat in layout.GetNodes("SEAT"))
            {
                // A seat with no saved scale is only warned about when the IVA itself is scaled.
                if (!seat.HasValue("scale") && iva.transform.localScale != Vector3.one)
                    Warnings.Add("Seat " + seat.GetValue("slot") + ": saved scale defaults to 1. Coordinates are preserved; compare this older seat map with the source seats.");
                var marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                marker.name = "Seat " + seat.GetValue("slot");
                marker.layer = Layer;
                UnityEngine.Object.DestroyImmediate(marker.GetComponent<Collider>());
                marker.transform.SetParent(group, false);
                var anchor = new GameObject("Seat anchor").transform;
                anchor.SetParent(group, false); Configuration.ApplyTransform(anchor, seat);
                marker.transform.SetParent(anchor, false);
                marker.transform.localScale = Vector3.one * 0.12f;
                var seatMaterial = new Material(Shader.Find("Unlit/Color")) { color = Color.cyan };
                materials.Add(seatMaterial);
                marker.GetComponent<Renderer>().sharedMaterial = seatMaterial;
                Items.Add(new Item { Transform = anchor, Node = seat, Label = marker.name });
            }
            // Props from saved PROP_EDIT nodes are moved on purpose, so they and their descendants
            // are left out of the audit.
            var editedTransforms = Items.Where(i => i.Node.name == "PROP_EDIT" && layout.GetNodes("PROP_EDIT").Contains(i.Node)).Select(i => i.Transform).ToArray();
            var baselineError = 0f; var baselineChecks = 0;
            // Audit: for every unedited copy, compares its matrix relative to group with the
            // source's matrix relative to the IVA root and keeps the largest element difference.
            // For example, a copy offset by 0.005 in x gives 0.005, which is above 0.002 and
            // produces a warning.
            foreach (var pair in map)
            {
                if (editedTransforms.Any(t => pair.Value == t || pair.Value.IsChildOf(t))) continue;
                var source = iva.transform.worldToLocalMatrix * pair.Key.localToWorldMatrix;
                var copy = group.worldToLocalMatrix * pair.Value.localToWorldMatrix;
                for (var row = 0; row < 4; row++) for (var col = 0; col < 4; col++)
                    baselineError = Mathf.Max(baselineError, Mathf.Abs(source[row, col] - copy[row, col]));
                baselineChecks++;
            }
            Log.Trace("Preview baseline audit IVA=" + iva.internalName + " transforms=" + baselineChecks + " maxMatrixError=" + baselineError);
            if (baselineError > 0.002f) Warnings.Add("Preview baseline transform audit difference: " + baselineError + ". Check alignment before saving.");
            // The session's TRANSFORM is applied to group. The audit compares matrices relative to
            // group, so group's own placement does not affect it.
            Configuration.ApplyTransform(group, session.Data.GetNode("TRANSFORM"));
            Log.Trace("Preview coordinate basis IVA=" + iva.internalName + " rootScale=" + basis.localScale + " layoutPosition=" + group.localPosition + " layoutScale=" + group.localScale);
            external = new GameObject("Exterior overlay");
            external.transform.SetParent(root.transform, false);
            external.layer = Layer;
            // The exterior copy sits at the overlay's origin, rotated by the inverse of Euler(90,
            // 180, 0) against root.
            external.transform.localRotation = Quaternion.Inverse(Quaternion.Euler(90f, 180f, 0f));
            var exteriorRoot = visuals.CopyTree(part.transform, external.transform, true, part);
            exteriorRoot.localPosition = Vector3.zero;
            exteriorRoot.localRotation = Quaternion.identity;
            partFrame = exteriorRoot;
            external.SetActive(true);
            var cameraObject = new GameObject("UIVA_PreviewCamera");
            cameraObject.transform.SetParent(root.transform, false);
            camera = cameraObject.AddComponent<Camera>();
            // Disabled so it draws only when Render calls camera.Render explicitly.
            camera.enabled = false;
            camera.cullingMask = 1 << Layer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.94f, 0.95f, 0.96f);
            camera.nearClipPlane = 0.005f;
            camera.farClipPlane = 100f;
            camera.fieldOfView = 60f;
            // Initial target size. Resize replaces it when the view size is known.
            image = new RenderTexture(1024, 768, 24);
            image.Create();
            camera.targetTexture = image;
            foreach (var angle in new[] { new Vector3(35f, 25f, 0f), new Vector3(-25f, 200f, 0f) })
            {
                var lightObject = new GameObject("Preview light");
                lightObject.transform.SetParent(root.transform, false);
                lightObject.transform.localRotation = Quaternion.Euler(angle);
                var light = lightObject.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1f;
                light.cullingMask = 1 << Layer;
            }
            // Puts each source prop into a neutral pose on its copies. Transforms that were not
            // copied map to null, and repeated warnings are added only once.
            foreach (var prop in iva.GetComponentsInChildren<InternalProp>(true))
                PreviewNeutralPose.Apply(prop, t => { Transform copy; return map.TryGetValue(t, out copy) ? copy : null; }, warning => { if (!Warnings.Contains(warning)) Warnings.Add(warning); });
            // The pivot survives rebuilds. It is recentred on root only after Dispose, or on the
            // first build, when it is still zero.
            if (pivot == Vector3.zero) pivot = root.transform.position;
            Warnings.AddRange(PropIntegration.Warnings(layout, catalog, part));
            // Cameras and EVA points are built after partFrame and group exist, because their
            // anchors read both. Bounds are computed last so that every item is included.
            BuildCameras(session.Data);
            BuildEVA(session.Data);
            RefreshBounds();
            Log.Trace("Preview built: " + layout.GetValue("internal") + " selectable=" + Items.Count);
        }

        /// <summary>
        /// Each box starts as a 5 cm cube at the item's position and grows over the active
        /// renderers below it. Items without renderers, such as markers, keep the small cube. Items
        /// with no transform, such as failed cameras, are skipped.
        /// </summary>
        void RefreshBounds()
        {
            foreach (var item in Items)
            {
                if (item.Transform == null) continue;
                var renderers = item.Transform.GetComponentsInChildren<Renderer>();
                var bounds = new Bounds(item.Transform.position, Vector3.one * 0.05f);
                foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
                item.Bounds = bounds;
            }
        }

        /// <summary>
        /// Places the camera distance units behind the pivot along its view direction. The far
        /// plane grows with zoom, for example 30 units away gives 120.
        /// </summary>
        public void Render()
        {
            if (camera == null) return;
            camera.transform.rotation = seatRotation ?? Quaternion.Euler(pitch, yaw, 0f);
            camera.transform.position = pivot - camera.transform.forward * distance;
            camera.farClipPlane = Mathf.Max(100f, distance * 4f);
            camera.Render();
        }

        /// <summary>
        /// Caps the longer side at 2048 while keeping the aspect ratio, with at least 16 per side.
        /// For example, 4096x1024 scales by 0.5 to 2048x512. No texture is reallocated when the
        /// size is unchanged.
        /// </summary>
        public void Resize(int width, int height)
        {
            var scale = Mathf.Min(1f, 2048f / Mathf.Max(width, height));
            width = Mathf.Max(16, Mathf.RoundToInt(width * scale)); height = Mathf.Max(16, Mathf.RoundToInt(height * scale));
            if (camera == null || (image != null && image.width == width && image.height == height)) return;
            // The texture is detached from the camera before it is released and destroyed.
            camera.targetTexture = null;
            if (image) { image.Release(); UnityEngine.Object.DestroyImmediate(image); }
            image = new RenderTexture(width, height, 24);
            image.Create();
            camera.targetTexture = image;
            camera.aspect = (float)width / height;
        }

        /// <summary>
        /// 0.3 degrees per input unit. Pitch is clamped to plus or minus 89 degrees so the view
        /// never passes over the poles.
        /// </summary>
        public void Orbit(Vector2 delta) { seatRotation = null; yaw += delta.x * 0.3f; pitch = Mathf.Clamp(pitch + delta.y * 0.3f, -89f, 89f); }
        /// <summary>
        /// Pan speed scales with distance, so the image moves by a similar fraction at any zoom.
        /// This needs a built camera.
        /// </summary>
        public void Pan(Vector2 delta) { pivot += (-camera.transform.right * delta.x + camera.transform.up * delta.y) * distance * 0.002f; }
        /// <summary>
        /// Exponential zoom: a delta of 1 multiplies the distance by e^0.1, about 1.105, clamped
        /// between 0.03 and 30.
        /// </summary>
        public void Zoom(float delta) { distance = Mathf.Clamp(distance * Mathf.Exp(delta * 0.1f), 0.03f, 30f); }
        /// <summary>
        /// A null item focuses the whole group. The distance fits the bounding sphere in the field
        /// of view: at 60 degrees, sin(30)=0.5, so extents of magnitude 0.4 give 0.4/0.5*1.25 =
        /// 1.0.
        /// </summary>
        public void Focus(Item item)
        {
            seatRotation = null;
            var transform = item?.Transform ?? group;
            pivot = transform.position;
            Bounds bounds; int visualCount;
            if (PropVisualFactory.Bounds(transform, out bounds, out visualCount))
            {
                pivot = bounds.center;
                distance = Mathf.Max(.08f, bounds.extents.magnitude / Mathf.Sin(camera.fieldOfView * Mathf.Deg2Rad * .5f) * 1.25f);
            }
            else distance = .5f;
        }
        public Camera Camera => camera;

        /// <summary>
        /// Builds the ray from the field of view and aspect. The rect point maps to -1..1, with y
        /// flipped because screen y grows downward.
        /// </summary>
        public Ray Ray(Vector2 point, Rect rect)
        {
            var tan = Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f);
            var local = new Vector3(((point.x - rect.x) / rect.width * 2f - 1f) * camera.aspect * tan, (1f - (point.y - rect.y) / rect.height * 2f) * tan, 1f).normalized;
            return new Ray(camera.transform.position, camera.transform.rotation * local);
        }

        /// <summary>
        /// A point straight ahead of the camera, at least 0.1 away, expressed in group-local
        /// coordinates for new placements.
        /// </summary>
        public Vector3 SpawnPosition() { return group.InverseTransformPoint(camera.transform.position + camera.transform.forward * Mathf.Max(.1f, distance)); }

        /// <summary>
        /// Puts the camera at the crew member's eye for this seat. It throws when the slot is not a
        /// number or no kerbal eye prefab exists. An empty slot uses a default crew member.
        /// </summary>
        public void SeatView(Item item)
        {
            var slot = int.Parse(item.Node.GetValue("slot"));
            var crew = owner.protoModuleCrew.ElementAtOrDefault(slot) ?? new ProtoCrewMember(ProtoCrewMember.KerbalType.Crew);
            var kerbalPrefab = AssetBase.GetPrefab(crew.GetKerbalIVAName());
            var kerbal = kerbalPrefab == null ? null : kerbalPrefab.GetComponent<Kerbal>();
            if (kerbal == null || kerbal.eyeTransform == null)
                throw new InvalidOperationException("Kerbal eye model unavailable; seat preview cannot match flight");
            var eye = kerbal.eyeTransform;
            var eyeOffset = Configuration.Vector(item.Node, "eyeOffset", Vector3.zero);
            if (crew.gender == ProtoCrewMember.Gender.Female)
                eyeOffset = eyeOffset * GameSettings.FEMALE_EYE_OFFSET_SCALE + new Vector3(GameSettings.FEMALE_EYE_OFFSET_X, GameSettings.FEMALE_EYE_OFFSET_Y, GameSettings.FEMALE_EYE_OFFSET_Z);
            var module = item.Node.GetNode("MODULE") ?? new ConfigNode();
            // The kerbal offset and scale come from the seat's MODULE node; a missing MODULE means
            // zero offset and the prefab's own scale.
            var kerbalLocal = LayoutCoordinates.Matrix(Configuration.Vector(module, "kerbalOffset", Vector3.zero), Quaternion.identity, Vector3.Scale(kerbal.transform.localScale, Configuration.Vector(module, "kerbalScale", Vector3.one)));
            var anchor = kerbal.transform.worldToLocalMatrix * eye.parent.localToWorldMatrix;
            var position = LayoutCoordinates.EyePosition(item.Transform.localToWorldMatrix, kerbalLocal, anchor, kerbal.capturedInitial ? kerbal.eyeInitialPos : eye.localPosition, eyeOffset);
            // Seat rotation, times the eye rotation relative to the kerbal root, times the saved
            // viewRotation.
            var rotation = item.Transform.rotation
                * Quaternion.Inverse(kerbal.transform.rotation) * eye.rotation * Configuration.Rotation(item.Node, "viewRotation");
            seatRotation = rotation;
            // With the pivot 0.03 ahead and distance 0.03, Render places the camera exactly at the
            // eye position.
            distance = .03f;
            pivot = position + rotation * Vector3.forward * distance;
            var euler = rotation.eulerAngles;
            yaw = euler.y;
            // Keeps yaw and pitch in step so Orbit continues from this view. Pitch is mapped into
            // -180..180, so 350 becomes -10.
            pitch = euler.x > 180f ? euler.x - 360f : euler.x;
        }

        public void ExteriorTransparency(float percent) { visuals.ExteriorTransparency(percent); }
        public void Exterior(bool show) { if (external) external.SetActive(show); }
        /// <summary>
        /// Bounds are refreshed first because items may have moved since the last pick. The closest
        /// box centre wins, not the nearest hit.
        /// </summary>
        public Item Pick(Vector2 point, Rect rect)
        {
            var ray = camera.ViewportPointToRay(new Vector3((point.x - rect.x) / rect.width, 1f - (point.y - rect.y) / rect.height, 0f));
            RefreshBounds();
            return Items.Where(i => !i.CameraItem && !i.EVAItem && i.Bounds.IntersectRay(ray)).OrderBy(i => Vector3.Distance(ray.origin, i.Bounds.center)).FirstOrDefault();
        }

        /// <summary>
        /// Flips viewport y back to screen y. Points behind the camera are not filtered here, so
        /// the pickers check CameraMarkerSize first.
        /// </summary>
        public Vector2 ScreenPoint(Vector3 world, Rect rect)
        {
            var viewport = camera.WorldToViewportPoint(world);
            return new Vector2(rect.x + viewport.x * rect.width, rect.y + (1f - viewport.y) * rect.height);
        }

        /// <summary>
        /// Resetting the pivot makes the next Build recentre it on root.
        /// </summary>
        public void Dispose() { Clear(); pivot = Vector3.zero; }

        public Transform Group => group;
        // Release generated textures and prop prefab clones.
        void Clear()
        {
            Items.Clear(); Warnings.Clear(); UnavailableEdits.Clear();
            if (camera) camera.targetTexture = null;
            if (image) { image.Release(); UnityEngine.Object.DestroyImmediate(image); }
            image = null; camera = null;
            // Destroying root removes the camera, lights, markers and every copy, since all of
            // them are parented under it.
            if (root) UnityEngine.Object.DestroyImmediate(root);
            root = null;
            foreach (var material in materials) if (material) UnityEngine.Object.DestroyImmediate(material);
            materials.Clear();
            visuals.Dispose();
        }

        /// <summary>
        /// Each CAMERA node is listed before resolving, so a failed one stays visible with its
        /// Error, read-only and without a marker transform.
        /// </summary>
        void BuildCameras(ConfigNode snapshot)
        {
            var integration = snapshot.GetNode("INTEGRATION");
            var sources = integration == null ? new ConfigNode[0] : integration.GetNodes("CAMERA");
            foreach (var source in sources)
            {
                var item = new Item { Node = source, Label = source.GetValue("slot"), CameraItem = true };
                Items.Add(item);
                try
                {
                    var place = CameraPlacement.Resolve(owner, source, null);
                    // Maps the resolved anchor from part space into the copied exterior's frame.
                    item.CameraFrame = CameraPlacement.PreviewAnchor(partFrame.localToWorldMatrix, owner.transform.worldToLocalMatrix, place.Anchor.localToWorldMatrix);
                    item.CameraBasis = partFrame.rotation * Quaternion.Inverse(owner.transform.rotation) * place.Anchor.rotation;
                    item.CameraOffset = place.Position - Configuration.Vector(source, "position", Vector3.zero);
                    item.CameraOffsetRotation = place.Rotation * Quaternion.Inverse(Configuration.Rotation(source, "rotation"));
                    item.ReadOnly = place.ReadOnly;
                    item.Transform = new GameObject("Camera marker " + item.Label).transform;
                    item.Transform.SetParent(root.transform, false);
                    UpdateCamera(item);
                }
                catch (Exception error)
                {
                    item.Error = error.Message; item.ReadOnly = true;
                    Warnings.Add(item.Label + ": " + error.Message);
                }
            }
        }

        /// <summary>
        /// Recomputes the marker from the node's current values plus the stored offsets, after an
        /// edit.
        /// </summary>
        public void UpdateCamera(Item item)
        {
            if (item?.Transform == null || !item.CameraItem) return;
            item.Transform.position = item.CameraFrame.MultiplyPoint3x4(item.CameraOffset + Configuration.Vector(item.Node, "position", Vector3.zero));
            item.Transform.rotation = item.CameraBasis * item.CameraOffsetRotation * Configuration.Rotation(item.Node, "rotation");
        }

        /// <summary>
        /// A point ahead of the camera, expressed in the frame of the part's model child. It throws
        /// when no child named model exists.
        /// </summary>
        public Vector3 SpawnCameraPosition()
        {
            var model = owner.transform.Find("model") ?? throw new InvalidOperationException("Part model root missing");
            var anchor = CameraPlacement.PreviewAnchor(partFrame.localToWorldMatrix, owner.transform.worldToLocalMatrix, model.localToWorldMatrix);
            return anchor.inverse.MultiplyPoint3x4(camera.transform.position + camera.transform.forward * Mathf.Max(.1f, distance));
        }

        /// <summary>
        /// Returns a copy of the node, left untouched otherwise, converted to a local rpm source,
        /// with its position and rotation re-expressed relative to the part model's frame.
        /// </summary>
        public ConfigNode LocalCamera(Item item)
        {
            if (item?.Transform == null || item.Error != null) throw new InvalidOperationException("Camera source pose unavailable");
            // An existing read-only rpm source cannot be converted in place.
            if (item.ReadOnly && item.Node.GetValue("provider") == "rpm")
                throw new InvalidOperationException("Choose an unused output slot in Advanced before converting this existing RPM source.");
            var model = owner.transform.Find("model") ?? throw new InvalidOperationException("Part model root missing");
            var anchor = CameraPlacement.PreviewAnchor(partFrame.localToWorldMatrix, owner.transform.worldToLocalMatrix, model.localToWorldMatrix);
            var basis = partFrame.rotation * Quaternion.Inverse(owner.transform.rotation) * model.rotation;
            var node = Configuration.Copy(item.Node);
            node.SetValue("provider", "rpm", true);
            node.SetValue("source", "local", true);
            node.RemoveValue("anchor"); node.RemoveValue("camera");
            EditSession.SetVector(node, "position", anchor.inverse.MultiplyPoint3x4(item.Transform.position));
            EditSession.SetRotation(node, Quaternion.Inverse(basis) * item.Transform.rotation);
            return node;
        }

        /// <summary>
        /// World size that covers about 18 pixels at the marker's depth. Visible height there is
        /// 2*depth*tan(half FOV): at depth 2 and 60 degrees that is about 2.31, which over a 600 px
        /// rect gives about 0.069. It returns 0 at or behind the near plane.
        /// </summary>
        public float CameraMarkerSize(Item item, Rect rect)
        {
            if (item.Transform == null) return 0f;
            var depth = Vector3.Dot(item.Transform.position - camera.transform.position, camera.transform.forward);
            if (depth <= camera.nearClipPlane) return 0f;
            return depth * 2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f) * 18f / Mathf.Max(1f, rect.height);
        }

        public Item PickCamera(Vector2 point, Rect rect)
        {
            // Only markers in front of the camera, within 13 pixels, with the one nearest the
            // camera winning.
            return Items.Where(i => i.CameraItem && CameraMarkerSize(i, rect) > 0f)
                .Where(i => Vector2.Distance(ScreenPoint(i.Transform.position, rect), point) <= 13f)
                .OrderBy(i => Vector3.Distance(camera.transform.position, i.Transform.position)).FirstOrDefault();
        }

        /// <summary>
        /// HATCH points use the layout group frame. Other points use the part model frame mapped
        /// into the exterior copy, or the part root when there is no model child.
        /// </summary>
        void BuildEVA(ConfigNode data)
        {
            var model = owner.transform.Find("model") ?? owner.transform;
            foreach (var source in EVAConfiguration.Nodes(data))
            {
                var item = new Item { Node = source, Label = EVAConfiguration.PointLabel(source), EVAItem = true };
                item.CameraFrame = source.name == "HATCH" ? group.localToWorldMatrix
                    : CameraPlacement.PreviewAnchor(partFrame.localToWorldMatrix, owner.transform.worldToLocalMatrix, model.localToWorldMatrix);
                item.CameraBasis = source.name == "HATCH" ? group.rotation : partFrame.rotation * Quaternion.Inverse(owner.transform.rotation) * model.rotation;
                item.CameraOffsetRotation = Quaternion.identity;
                item.Transform = new GameObject("EVA marker " + source.GetValue("id")).transform;
                item.Transform.SetParent(root.transform, false);
                Items.Add(item);
                UpdateEVA(item);
            }
        }

        /// <summary>
        /// Unlike cameras, EVA markers carry no stored offsets and follow the node values directly.
        /// </summary>
        public void UpdateEVA(Item item)
        {
            if (item?.Transform == null || !item.EVAItem) return;
            item.Transform.position = item.CameraFrame.MultiplyPoint3x4(Configuration.Vector(item.Node, "position", Vector3.zero));
            item.Transform.rotation = item.CameraBasis * Configuration.Rotation(item.Node, "rotation");
        }

        public Item PickEVA(Vector2 point, Rect rect)
        {
            // Same rule as PickCamera, but with a radius of under 16 pixels.
            return Items.Where(i => i.EVAItem && CameraMarkerSize(i, rect) > 0f)
                .Where(i => Vector2.Distance(ScreenPoint(i.Transform.position, rect), point) < 16f)
                .OrderBy(i => Vector3.Distance(camera.transform.position, i.Transform.position)).FirstOrDefault();
        }

        /// <summary>
        /// Rotates the local offset by the node's rotation, adds the node's position, and maps the
        /// result through the item's frame, whose matrix supplies the frame's own rotation.
        /// </summary>
        public Vector3 EVAWorldPoint(Item item, Vector3 local)
        {
            return item.CameraFrame.MultiplyPoint3x4(Configuration.Vector(item.Node, "position", Vector3.zero) + Configuration.Rotation(item.Node, "rotation") * local);
        }
    }
}
