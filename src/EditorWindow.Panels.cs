/*
 * Implements the editor window's panels: the internal and prop lists, seat-map creation, the
 * inspector's numeric fields, and gizmo dragging in the 3D preview. Edits follow one path: a
 * checkpoint on the session, a change to a ConfigNode found through its string key, then Changed,
 * which clears cached field text and sets dirtyPreview so Update rebuilds the preview. The
 * selection is held as selectedKey and resolved again by FindSelected, because a rebuild produces
 * new preview items. A gizmo drag starts in StartGizmoDrag, is advanced by UpdateGizmoDrag and
 * ends in EndPointer, which undoes the drag's checkpoint if it is cancelled or never moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace UniversalIVAEditor
{
    sealed partial class EditorWindow
    {
        /// <summary>
        /// Builds the custom skin once; later calls return at once because skin is already set. A
        /// 1×1 texture tinted dark grey becomes the window background, and OnDestroy destroys both
        /// the skin copy and this texture.
        /// </summary>
        void EnsureSkin()
        {
            if (skin) return; skin = Instantiate(HighLogic.Skin);
            background = new Texture2D(1, 1); background.SetPixel(0, 0, new Color(.17f, .19f, .22f)); background.Apply();
            skin.window.normal.background = background; skin.window.onNormal.background = background;
            // Gives each listed style the same light text colour and 12-point size; only labels
            // also get word wrapping.
            foreach (GUIStyle style in new[] { skin.label, skin.button, skin.toggle, skin.textField, skin.textArea, skin.window }) {
                style.normal.textColor = new Color(.93f, .94f, .96f); style.fontSize = 12;
            } skin.label.wordWrap = true;
        }
        string UIPath { get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/UniversalIVAEditor/PluginData/UI.cfg"); } }
        void LoadUI()
        {
            // Values are applied in order, so a failure part way, such as a missing "sidebar"
            // value making float.Parse throw, keeps the earlier values and leaves the later widths
            // unchanged; the exception is only logged.
            try { if (!File.Exists(UIPath)) return; ConfigNode root = ConfigNode.Load(UIPath).GetNode("UIVA_UI");
                if (root == null) return;
                // Four numbers are read as x, y, width and height, the order SaveUI writes them;
                // OnGUI later clamps this rect to the screen, so bounds saved on a larger display
                // are corrected there.
                float[] windowBounds = Configuration.Numbers(root.GetValue("window"), 4);
                window = new Rect(windowBounds[0], windowBounds[1], windowBounds[2], windowBounds[3]);
                // Any text other than exactly "true" turns advanced camera mode off.
                cameraAdvanced = root.GetValue("cameraAdvanced") == "true";
                float transparency;
                // Accepted only if it parses as a finite number, then clamped to the slider's
                // 0–100 range, so a stored 130 becomes 100; otherwise the current value stays.
                if (float.TryParse(root.GetValue("exteriorTransparency"), NumberStyles.Float, CultureInfo.InvariantCulture, out transparency)
                    && !float.IsNaN(transparency) && !float.IsInfinity(transparency))
                    exteriorTransparency = Mathf.Clamp(transparency, 0f, 100f);
                sidebarWidth = float.Parse(root.GetValue("sidebar"), CultureInfo.InvariantCulture);
                inspectorWidth = float.Parse(root.GetValue("inspector"), CultureInfo.InvariantCulture);
            } catch (Exception e) { Log.Error("UI preferences", e); }
        }
        void SaveUI()
        {
            try {
                ConfigNode file = new ConfigNode(); ConfigNode root = file.AddNode("UIVA_UI");
                // "R" round-trip formatting keeps the exact float values, so reloading restores
                // the same bounds.
                Rect bounds = window; root.AddValue("window", string.Join(",", new[] {
                    bounds.x, bounds.y, bounds.width, bounds.height }.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
                root.AddValue("cameraAdvanced", cameraAdvanced ? "true" : "false");
                root.AddValue("exteriorTransparency", exteriorTransparency.ToString("R", CultureInfo.InvariantCulture));
                root.AddValue("sidebar", sidebarWidth.ToString(CultureInfo.InvariantCulture));
                root.AddValue("inspector", inspectorWidth.ToString(CultureInfo.InvariantCulture));
                // Any failure here is logged and never reaches the caller, so Close, which calls
                // SaveUI, always continues.
                PresetStore.AtomicWrite(UIPath, Configuration.FileText(file));
            } catch (Exception e) { Log.Error("Saving UI preferences", e); }
        }
        /// <summary>
        /// Joins integration status lines, the current message, preview warnings, catalog errors
        /// and the last recorded flight state for the target part into one newline-separated block;
        /// with no preview there are simply no warning lines.
        /// </summary>
        string DiagnosticText()
        {
            return string.Concat(MASBootstrap.Status, "\n", RevivaIntegration.Diagnostics, "\n", message, "\n",
                string.Join("\n", preview?.Warnings ?? Enumerable.Empty<string>()), "\n",
                string.Join("\n", catalog.Errors), "\nLast flight (unverified):\n",
                string.Join("\n", partTarget == null ? Enumerable.Empty<string>()
                : IntegrationState.Last(partTarget.part.partInfo.name)));
        }
        /// <summary>
        /// Case-insensitive substring test against the search box; an empty search matches every
        /// name, because IndexOf of an empty string returns 0.
        /// </summary>
        bool Match(string name) { return name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0; }
        void DrawInternals()
        {
            // Internals are listed alphabetically; the seat count is the number of MODULE nodes
            // named InternalSeat in that internal's config.
            foreach (var entry in catalog.Internals.OrderBy(p => p.Key).Where(p => Match(p.Key))) {
                int seats = entry.Value.GetNodes("MODULE").Count(n => n.GetValue("name") == "InternalSeat");
                if (GUILayout.Button(entry.Key + "  [" + seats + " seats]")) {
                    // Starts a new session when none exists, otherwise replaces the data inside
                    // the current one; either way the selection returns to the whole IVA and the
                    // message shows the internal's source path, or just its name when no source is
                    // recorded.
                    if (session == null) session = new EditSession(EditSession.New(partTarget.part.partInfo.name, entry.Value));
                    else session.Replace(EditSession.New(partTarget.part.partInfo.name, entry.Value));
                    selectedKey = "whole"; Changed(false);
                    string path;
                    message = catalog.Sources.TryGetValue("INTERNAL:" + entry.Key, out path) ? path : entry.Key;
                }
            }
        }
        void AddProp(string name)
        {
            // The checkpoint comes before AddProp so one Undo removes the new prop.
            session.Checkpoint(); ConfigNode add = session.AddProp(name);
            string path;
            // Props whose source path begins with FreeIva/ are flagged freeIvaOptional on the
            // added node.
            if (catalog.Sources.TryGetValue("PROP:" + name, out path)
                && path.StartsWith("FreeIva/", StringComparison.OrdinalIgnoreCase))
                add.SetValue("freeIvaOptional", "true", true);
            // Without a preview the new prop keeps whatever position AddProp gave it.
            if (preview != null) EditSession.SetVector(add, "position", preview.SpawnPosition());
            selectedKey = Key(add); Changed(false);
            message = "Added " + name + " at view center; default rotation and scale retained.";
        }
        void DrawPropLibrary()
        {
            if (session == null) { GUILayout.Label("Choose an IVA first."); return; }
            thumbnailGrid = GUILayout.Toggle(thumbnailGrid, "Thumbnails");
            // The filtered, sorted name list is rebuilt only when the catalog object or the search
            // text changes, so the many OnGUI calls per frame do not re-sort it each time.
            if (propListCatalog != catalog || propListSearch != search) {
                propListCatalog = catalog; propListSearch = search;
                propListNames = catalog.Props.Keys.Where(Match).OrderBy(n => n).ToArray();
            }
            string[] names = propListNames;
            // BeginVisibleFrame runs once per repaint, before any thumbnails.Get call for that
            // frame.
            if (Event.current.type == EventType.Repaint) thumbnails.BeginVisibleFrame();
            if (!thumbnailGrid) { foreach (string name in names) if (GUILayout.Button("+ " + name)) AddProp(name); return; }
            // Columns are as many 88-pixel cells as fit in the sidebar minus 24 pixels, at least
            // one, sharing the spare width. Example: sidebarWidth 240 gives floor(216/88) = 2
            // columns of 108 pixels; 5 props then reserve ceil(5/2) = 3 rows of 110, a 330-pixel
            // rect.
            int columns = Mathf.Max(1, Mathf.FloorToInt((sidebarWidth - 24) / 88));
            float cellWidth = (sidebarWidth - 24) / columns;
            var gridRect = GUILayoutUtility.GetRect(sidebarWidth - 24,
                Mathf.CeilToInt(names.Length / (float)columns) * 110);
            // Visible range in the scroll view's content coordinates: from the scroll offset down
            // by the window height minus 260, but at least 100 pixels.
            float viewportTop = listScroll.y, viewportBottom = viewportTop + Mathf.Max(100, window.height - 260);
            for (int i = 0; i < names.Length; i++) {
                // Index i lands in column i % columns and row i / columns; with 2 columns, i = 3
                // sits at x = gridRect.x + 108, y = gridRect.y + 110. Tiles wholly outside the
                // visible range are skipped, so no thumbnail is requested for them.
                var tile = new Rect(gridRect.x + i % columns * cellWidth, gridRect.y + i / columns * 110, cellWidth - 3, 106);
                if (tile.yMax < viewportTop || tile.y > viewportBottom) continue;
                string name = names[i], path; catalog.Sources.TryGetValue("PROP:" + name, out path);
                // Thumbnails are fetched only in repaint events; in layout and input passes image
                // stays null and the placeholder is drawn.
                RenderTexture image = Event.current.type == EventType.Repaint ? thumbnails.Get(name) : null;
                string error = thumbnails.Error(name), tooltip = name + "\n" + path + (error == null ? "" : "\n" + error);
                if (GUI.Button(tile, new GUIContent("", tooltip))) AddProp(name);
                var thumb = new Rect(tile.x + 5, tile.y + 4, tile.width - 10, 73);
                // Without an image, "…" means none yet and "◇" means the thumbnail reported an
                // error, whose text is in the tooltip.
                if (image) GUI.DrawTexture(thumb, image, ScaleMode.ScaleToFit, false);
                else GUI.Label(thumb, error == null ? "…" : "◇");
                GUI.Label(new Rect(tile.x + 3, tile.y + 78, tile.width - 6, 25), new GUIContent(name, tooltip));
            }
        }
        void DrawPlaced()
        {
            if (preview == null) return;
            GUILayout.Label("Built-in model geometry is not a separate editable Prop.");
            if (preview.Warnings.Count > 0) GUILayout.Label("Read-only");
            // Shown only when the preview found edits it could not apply; removing them after one
            // checkpoint makes this a single Undo step.
            if (preview.UnavailableEdits.Count > 0 && GUILayout.Button("Discard unavailable Prop edits")) {
                session.Checkpoint();
                foreach (ConfigNode n in preview.UnavailableEdits) session.Layout.RemoveNode(n);
                selectedKey = "whole"; selectedItem = null; Changed(false);
                message = "Unavailable edits removed. Original geometry retained.";
            }
            // Seats, cameras and EVA items have their own panels, so only the remaining items
            // matching the search are listed.
            foreach (Preview.Item item in preview.Items
                .Where(i => i.Node.name != "SEAT" && !i.CameraItem && !i.EVAItem && Match(i.Label)))
                if (GUILayout.Button(item.Label)) Select(item);
        }
        void DrawSeats()
        {
            if (session == null) return;
            // Adds one SEAT node for each crew slot from 0 to CrewCapacity − 1 that has none yet.
            // New nodes are collected first and added after a single checkpoint, so an exception
            // mid-loop reaches Run with the layout untouched, and a full map adds nothing and
            // records no checkpoint.
            if (GUILayout.Button("Create / fill seat map")) Run(() => {
                InternalModel model = PartLoader.GetInternalPart(session.Layout.GetValue("internal"));
                var missing = new List<ConfigNode>();
                for (int i = 0; i < partTarget.part.CrewCapacity; i++) {
                    if (session.Layout.GetNodes("SEAT").Any(n => n.GetValue("slot") == i.ToString())) continue;
                    ConfigNode seat = new ConfigNode("SEAT"); seat.AddValue("slot", i);
                    seat.AddValue("transform", "seat-" + i);
                    // The loaded model's seat at the same index, if any, and the InternalSeat
                    // module at the same index in the internal's config supply the new seat's
                    // values.
                    InternalSeat original = i < model.seats.Count ? model.seats[i] : null;
                    ConfigNode prototype = catalog.Internals[session.Layout.GetValue("internal")]
                        .GetNodes("MODULE").Where(m => m.GetValue("name") == "InternalSeat")
                        .ElementAtOrDefault(i);
                    if (prototype != null) seat.AddNode(Configuration.Copy(prototype));
                    Transform seatTransform = original?.seatTransform;
                    // The seat transform is taken from the live seat first, then looked up by the
                    // live seat's transform name, the module's seatTransformName, or finally
                    // "seat-" plus the index.
                    if (seatTransform == null)
                        seatTransform = model.FindModelTransform(original?.seatTransformName
                            ?? prototype?.GetValue("seatTransformName") ?? "seat-" + i);
                    // Only the model root or a transform beneath it is accepted; anything else
                    // throws and aborts the whole fill.
                    if (seatTransform != null && seatTransform != model.transform && !seatTransform.IsChildOf(model.transform))
                        throw new InvalidOperationException("Original seat transform is outside this IVA instance");
                    // The seat pose is captured in model space: the model's worldToLocal times the
                    // seat's localToWorld.
                    if (seatTransform != null)
                        LayoutCoordinates.CaptureSeat(seat, model.transform.worldToLocalMatrix * seatTransform.localToWorldMatrix);
                    else {
                        // Without a transform, seats are spread 0.5 m apart along x (slot 2 at x =
                        // 1) with identity rotation and unit scale.
                        EditSession.SetVector(seat, "position", new Vector3(i * .5f, 0, 0));
                        EditSession.SetRotation(seat, Quaternion.identity); EditSession.SetVector(seat, "scale", Vector3.one);
                    }
                    // The eye offset comes from the live seat when present, else the module's
                    // kerbalEyeOffset, else zero.
                    EditSession.SetVector(seat, "eyeOffset", original != null ? original.kerbalEyeOffset
                        : Configuration.Vector(prototype ?? new ConfigNode(), "kerbalEyeOffset", Vector3.zero));
                    missing.Add(seat);
                }
                if (missing.Count == 0) return;
                session.Checkpoint();
                foreach (ConfigNode seat in missing) session.Layout.AddNode(seat);
                Changed(false);
            });
            foreach (Preview.Item item in preview?.Items.Where(i => i.Node.name == "SEAT") ?? Enumerable.Empty<Preview.Item>())
                if (GUILayout.Button(item.Label)) Select(item);
            // With no SEAT nodes the layout keeps the internal's own seats.
            if (session.Layout.GetNodes("SEAT").Length == 0) GUILayout.Label("Using original seats. Create a map to edit positions and views.");
            if (selectedItem?.Node.name == "SEAT" && GUILayout.Button("Preview seat view")) preview.SeatView(selectedItem);
        }
        void Select(Preview.Item item)
        {
            // EVA points and cameras have separate handlers; any other item cancels an active
            // pointer action, becomes the selection and drops cached field text so the inspector
            // reads its values afresh.
            if (item.EVAItem) { SelectEVA(item.Node); return; }
            if (item.CameraItem) { SelectCamera(item.Node); return; }
            EndPointer(true); selectedItem = item; selected = item.Node; selectedKey = Key(selected); fields.Clear();
        }
        /// <summary>
        /// Builds the string that identifies a node across preview rebuilds. Examples: a CAMERA
        /// with slot 1 gives "camera:1"; a PROP_EDIT with sourceIdentity A and sourceOccurrence 2
        /// gives "edit:A:2", and without sourceIdentity uses its index; unknown node types map to
        /// "whole".
        /// </summary>
        static string Key(ConfigNode n)
        {
            // EVA points are tested first, so their key wins over any later case their node name
            // might match.
            if (EVAConfiguration.Point(n)) return "eva:" + n.GetValue("id");
            return n.name == "CAMERA" ? "camera:" + n.GetValue("slot")
                : n.name == "PROP_ADD" ? "add:" + n.GetValue("id")
                : n.name == "PROP_EDIT" ? "edit:" + (n.HasValue("sourceIdentity")
                    ? n.GetValue("sourceIdentity") + ":" + n.GetValue("sourceOccurrence") : n.GetValue("index"))
                : n.name == "SEAT" ? "seat:" + n.GetValue("slot") : "whole";
        }
        /// <summary>
        /// "whole" or an empty key means the session's TRANSFORM node; "eva:" and "camera:" keys
        /// search their own sections; any other key searches the layout and then the preview's
        /// items.
        /// </summary>
        ConfigNode FindSelected()
        {
            if (session == null) return null;
            if (selectedKey == "whole" || string.IsNullOrEmpty(selectedKey))
                return session.Data.GetNode("TRANSFORM");
            if (selectedKey.StartsWith("eva:")) return EVAConfiguration.Nodes(session.Data)
                .FirstOrDefault(n => Key(n) == selectedKey);
            if (selectedKey.StartsWith("camera:")) {
                ConfigNode integration = session.Data.GetNode("INTEGRATION");
                return integration == null ? null : integration.GetNodes("CAMERA").FirstOrDefault(n => Key(n) == selectedKey);
            }
            // The preview fallback finds PROP_EDIT nodes that are not yet in the layout;
            // CheckpointSelection adds them on their first edit.
            return session.Layout.nodes.Cast<ConfigNode>().FirstOrDefault(n => Key(n) == selectedKey)
                    ?? preview?.Items.FirstOrDefault(i => Key(i.Node) == selectedKey)?.Node;
        }
        void DrawInspector()
        {
            if (session == null) return;
            if (evaPanel) { DrawEVAInspector(); return; }
            if (connections) { DrawConnections(); return; }
            // Offered only outside props mode and off the Seats page.
            if (!propsMode && page != 1 && GUILayout.Button("Select whole IVA")) { EndPointer(true); selectedKey = "whole"; selected = FindSelected(); selectedItem = null; fields.Clear(); }
            selected = FindSelected(); if (selected == null) { GUILayout.Label("Select an item to edit."); return; }
            GUILayout.Label(selectedKey == "whole" ? "Whole IVA" : selectedItem?.Label ?? selectedKey);
            VectorFields("Position", "position", Configuration.Vector(selected, "position", Vector3.zero));
            VectorFields("Rotation °", "euler", Configuration.Rotation(selected, "rotation").eulerAngles);
            // Seats and cameras get no scale fields; seats instead get eye offset, view rotation
            // and a crew slot.
            if (selected.name != "SEAT" && selected.name != "CAMERA") VectorFields("Scale", "scale", Configuration.Vector(selected, "scale", Vector3.one));
            else if (selected.name == "SEAT") {
                VectorFields("Eye offset", "eyeOffset", Configuration.Vector(selected, "eyeOffset", Vector3.zero));
                VectorFields("View °", "viewEuler", Configuration.Rotation(selected, "viewRotation").eulerAngles);
                // The slot text is cached in fields so typing survives redraws until Changed
                // clears it.
                if (!fields.ContainsKey("slot")) fields["slot"] = selected.GetValue("slot");
                GUILayout.BeginHorizontal(); GUILayout.Label("Crew slot", GUILayout.Width(85));
                fields["slot"] = GUILayout.TextField(fields["slot"], GUILayout.Width(75));
                if (GUILayout.Button("Assign slot")) Run(() => {
                    // The slot must be an integer from 0 to CrewCapacity − 1; text that is not a
                    // number makes int.Parse throw, and Run shows the message.
                    int slot = int.Parse(fields["slot"], CultureInfo.InvariantCulture);
                    if (slot < 0 || slot >= partTarget.part.CrewCapacity) throw new Exception("Slot must be between 0 and " + (partTarget.part.CrewCapacity - 1));
                    session.Checkpoint();
                    // If another seat holds the requested slot, the two swap: seat A on 0 and seat
                    // B on 2, assigning 2 to A moves B to 0. selectedKey is rebuilt because it
                    // contains the slot.
                    ConfigNode other = session.Layout.GetNodes("SEAT").FirstOrDefault(n => n != selected && n.GetValue("slot") == slot.ToString());
                    if (other != null) other.SetValue("slot", selected.GetValue("slot"), true);
                    selected.SetValue("slot", slot, true); selectedKey = Key(selected); Changed(false);
                }); GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            // A duplicate is always a PROP_ADD with a fresh GUID id; copying a PROP_EDIT turns
            // index into cloneIndex and each source* value into the matching clone* value, so the
            // copy refers to the original prop without claiming it.
            if ((selected.name == "PROP_EDIT" || selected.name == "PROP_ADD") && GUILayout.Button("Duplicate")) Run(() => {
                session.Checkpoint(); ConfigNode n = Configuration.Copy(selected);
                if (selected.name == "PROP_EDIT") {
                    n.SetValue("cloneIndex", selected.GetValue("index"), true);
                    foreach (string suffix in new[] { "Identity", "Occurrence", "Count" }) if (selected.HasValue("source" + suffix)) {
                        n.SetValue("clone" + suffix, selected.GetValue("source" + suffix), true); n.RemoveValues("source" + suffix); } }
                // index and delete are removed so the copy is neither bound to an index nor
                // hidden.
                n.name = "PROP_ADD"; n.RemoveValues("index"); n.RemoveValues("delete"); n.SetValue("id", Guid.NewGuid().ToString("N"), true);
                session.Layout.AddNode(n); selectedKey = Key(n); Changed(false);
            });
            if ((selected.name == "PROP_EDIT" || selected.name == "PROP_ADD") && GUILayout.Button("Delete")) {
                // CheckpointSelection also puts a PROP_EDIT found only in the preview into the
                // layout, so the delete flag set next is kept.
                CheckpointSelection();
                // An added prop is removed outright; an edit of an existing prop is marked delete
                // instead.
                if (selected.name == "PROP_ADD") session.Layout.RemoveNode(selected); else selected.SetValue("delete", "true", true);
                selectedKey = "whole"; Changed(false);
            }
            // For PROP_EDIT, removing the node drops the edit; other nodes get position zero,
            // identity rotation and unit scale.
            if (GUILayout.Button("Reset selection")) {
                session.Checkpoint();
                if (selected.name == "PROP_EDIT") session.Layout.RemoveNode(selected);
                else { EditSession.SetVector(selected, "position", Vector3.zero); EditSession.SetRotation(selected, Quaternion.identity); EditSession.SetVector(selected, "scale", Vector3.one); }
                Changed(false);
            } GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Each axis field's text is cached under an id built from selection, property and axis, so
        /// partial typing survives redraws; uncached fields show the value with up to four
        /// decimals. Set parses all three, rejects non-finite values, non-positive scale and ladder
        /// scale above 20, then writes after one checkpoint.
        /// </summary>
        void VectorFields(string label, string key, Vector3 current)
        {
            GUILayout.Label(label); GUILayout.BeginHorizontal();
            float[] values = { current.x, current.y, current.z };
            for (int i = 0; i < 3; i++) {
                // Example id: "seat:0:eyeOffset:1" is the y field of seat slot 0's eye offset.
                string id = selectedKey + ":" + key + ":" + i;
                if (!fields.TryGetValue(id, out string value)) value = values[i].ToString("0.####", CultureInfo.InvariantCulture);
                GUI.SetNextControlName("UIVA:" + id);
                fields[id] = GUILayout.TextField(value, GUILayout.MinWidth(38), GUILayout.ExpandWidth(true));
            }
            if (GUILayout.Button("Set", GUILayout.Width(45))) Run(() => {
                // Malformed text makes float.Parse throw before anything is written; Run shows the
                // message.
                Vector3 parsed = new Vector3(float.Parse(fields[selectedKey + ":" + key + ":0"], CultureInfo.InvariantCulture),
                    float.Parse(fields[selectedKey + ":" + key + ":1"], CultureInfo.InvariantCulture),
                    float.Parse(fields[selectedKey + ":" + key + ":2"], CultureInfo.InvariantCulture));
                if (float.IsNaN(parsed.x) || float.IsNaN(parsed.y) || float.IsNaN(parsed.z)
                    || float.IsInfinity(parsed.x) || float.IsInfinity(parsed.y) || float.IsInfinity(parsed.z))
                    throw new Exception("Enter finite numbers");
                if (key == "scale" && (parsed.x <= 0 || parsed.y <= 0 || parsed.z <= 0)) throw new Exception("Scale must be positive");
                if (key == "scale" && selected?.name == "LADDER" && (parsed.x > 20f || parsed.y > 20f
                    || parsed.z > 20f)) throw new Exception("Ladder dimensions must be at most 20 m");
                CheckpointSelection();
                // The view rotation is formatted through a scratch node, so it gets the same text
                // SetRotation writes under "rotation", then stored as viewRotation.
                if (key == "euler") EditSession.SetRotation(selected, Quaternion.Euler(parsed));
                else if (key == "viewEuler") { ConfigNode q = new ConfigNode(); EditSession.SetRotation(q, Quaternion.Euler(parsed));
                    selected.SetValue("viewRotation", q.GetValue("rotation"), true); }
                else EditSession.SetVector(selected, key, parsed);
                Changed(false);
            }); GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Optionally checkpoints, ends metadata-edit grouping so the next text edit gets its own
        /// checkpoint, discards cached field text and marks the preview for rebuild in the next
        /// Update.
        /// </summary>
        void Changed(bool checkpoint)
        {
            if (checkpoint) session.Checkpoint();
            metadataEditControl = null;
            fields.Clear(); dirtyPreview = true;
            Log.Trace("Editing selection=" + selectedKey);
        }
        /// <summary>
        /// Checkpoints, then adds a PROP_EDIT found only in the preview to the layout so the edit
        /// made next is stored in session data.
        /// </summary>
        void CheckpointSelection()
        {
            session.Checkpoint();
            if (selected?.name == "PROP_EDIT" && !session.Layout.GetNodes("PROP_EDIT").Contains(selected))
                session.Layout.AddNode(selected);
        }
        /// <summary>
        /// The whole IVA moves through the preview's root group; otherwise the selected item's
        /// transform, null when nothing is selected.
        /// </summary>
        Transform SelectionTransform { get { return selectedKey == "whole" || string.IsNullOrEmpty(selectedKey) ? preview.Group : selectedItem?.Transform; } }
        /// <summary>
        /// Outlines the combined renderer bounds of the selection. Corner i takes −extent or
        /// +extent on x, y and z from bits 1, 2 and 4; each edge joins i to i | bit where that bit
        /// is clear in i, giving 12 edges, for example 0–1 along x and 0–4 along z. An edge is
        /// drawn only when both ends lie in the viewport.
        /// </summary>
        void DrawSelection(Rect rect)
        {
            if (Event.current.type != EventType.Repaint || selectedItem == null || selectedItem.CameraItem
                || selectedItem.EVAItem) return;
            Renderer[] renderers = selectedItem.Transform.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return;
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
            Vector2[] corners = new Vector2[8];
            for (int i = 0; i < 8; i++) corners[i] = preview.ScreenPoint(bounds.center + Vector3.Scale(bounds.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)), rect);
            GUI.color = new Color(1f, .65f, .1f);
            for (int i = 0; i < 8; i++) for (int bit = 1; bit <= 4; bit *= 2)
                if ((i & bit) == 0 && rect.Contains(corners[i]) && rect.Contains(corners[i | bit]))
                    Line(corners[i], corners[i | bit]);
            GUI.color = Color.white;
        }
        void DrawHandles(Rect rect)
        {
            // Handles are hidden by nulling the target: no scale for seats, cameras, hatches and
            // exits; cameras only in Camera mode and when not read-only; only cameras in Camera
            // mode; EVA items only in the EVA panel, where nothing else gets handles.
            selected = FindSelected(); Transform target = SelectionTransform;
            if (selected?.name == "SEAT" || selected?.name == "CAMERA" || selected?.name == "HATCH" || selected?.name == "EXIT")
                if (mode == 2) target = null;
            if (selectedItem?.CameraItem == true && (!connections || selectedItem.ReadOnly)) target = null;
            if (connections && selected?.name != "CAMERA") target = null;
            if (selectedItem?.EVAItem == true && !evaPanel) target = null;
            if (evaPanel && !EVAConfiguration.Point(selected)) target = null;
            gizmos.Configure(target, mode, localAxes, preview.Camera, rect.height, hoverAxis, dragAxis);
            // Hover picking runs only while no pointer action is active, on repaint or mouse-down
            // inside the viewport; it resets to −1 when there is no target or the mouse leaves.
            if (!PointerActive && target != null && rect.Contains(Event.current.mousePosition)
                && (Event.current.type == EventType.Repaint || Event.current.type == EventType.MouseDown))
                hoverAxis = gizmos.Pick(Event.current.mousePosition, rect, preview.Camera);
            else if (!PointerActive && (target == null || !rect.Contains(Event.current.mousePosition))) hoverAxis = -1;
            // The click is consumed so HandlePreviewInput, which runs later in the same event,
            // does not also treat it as a selection click.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && !PointerActive && hoverAxis >= 0
                && rect.Contains(Event.current.mousePosition)) {
                StartGizmoDrag(hoverAxis, rect); Event.current.Use();
            }
            if (Event.current.type == EventType.Repaint) gizmos.Render(preview.Camera);
        }
        /// <summary>
        /// Records the start state so UpdateGizmoDrag can compute each frame from it instead of
        /// accumulating. Handles 0–2 are single axes; higher handles combine two axes when moving,
        /// and handle 6 scales all axes.
        /// </summary>
        void StartGizmoDrag(int handle, Rect rect)
        {
            // The redo stack is copied before the checkpoint so EndPointer can put it back if the
            // drag is cancelled or never moves.
            dragRedoBefore = session.RedoStack.ToArray();
            CheckpointSelection(); dragAxis = handle; dragMode = mode; dragChanged = false;
            CapturePointer();
            Transform target = SelectionTransform; dragOrigin = target.position; dragSize = gizmos.Size;
            dragAxes = new[] { gizmos.Axis(0), gizmos.Axis(1), gizmos.Axis(2) }; dragAxisWorld = dragAxes[handle % 3];
            // Start value read from the node: scale (default one) in scale mode, otherwise
            // position (default zero).
            dragValue = Configuration.Vector(selected, dragMode == 2 ? "scale" : "position", dragMode == 2 ? Vector3.one : Vector3.zero);
            dragRotation = Configuration.Rotation(selected, "rotation");
            // The parent frame turns world motion into the node's local space; camera and EVA
            // items use their camera frame instead of a transform parent.
            dragParentInverse = target.parent.worldToLocalMatrix; dragParentRotation = target.parent.rotation;
            if (selectedItem?.CameraItem == true || selectedItem?.EVAItem == true) {
                dragParentInverse = selectedItem.CameraFrame.inverse;
                dragParentRotation = selectedItem.CameraBasis * selectedItem.CameraOffsetRotation;
            }
            dragStart = ScreenMouse;
            Vector2 a = preview.ScreenPoint(dragOrigin, rect), b = preview.ScreenPoint(dragOrigin + dragAxisWorld * dragSize, rect);
            // The axis direction on screen drives scale drags and moves when the ray misses the
            // plane; when the axis points at the camera it is near zero and screen up is used, and
            // handle 6 uses the diagonal (1, −1).
            dragScreenDirection = (b - a).normalized; if (dragScreenDirection.sqrMagnitude < .01f) dragScreenDirection = Vector2.up;
            if (handle == 6) dragScreenDirection = new Vector2(1, -1).normalized;
            // Rotation and plane handles use the axis as the plane normal. A single-axis move
            // crosses camera forward with the axis and then the axis with that, giving a plane
            // that contains the axis and faces the camera; looking straight along the axis makes
            // this near zero, so camera up is used.
            if (dragMode == 1 || handle >= 3) dragNormal = dragAxisWorld;
            else {
                dragNormal = Vector3.Cross(dragAxisWorld, Vector3.Cross(preview.Camera.transform.forward, dragAxisWorld)).normalized;
                if (dragNormal.sqrMagnitude < .01f) dragNormal = preview.Camera.transform.up;
            }
            Ray ray = preview.Ray(Event.current.mousePosition, rect);
            // The starting hit point is kept so later hits are measured from it.
            GizmoController.RelativePlanePoint(ray, dragOrigin, dragNormal, out dragPoint);
            dragPreviousAngle = RingAngle(ray);
            dragAngle = 0;
        }
        /// <summary>
        /// Intersects the ray with the plane normal to the axis and measures the hit in the other
        /// two axes; for axis 0 the angle is atan2(hit·axis2, hit·axis1). On a miss, the screen
        /// angle around the projected origin is used, with y negated because GUI y grows downward.
        /// </summary>
        float RingAngle(Ray ray)
        {
            if (GizmoController.RelativePlanePoint(ray, dragOrigin, dragAxisWorld, out Vector3 hit)) {
                return Mathf.Atan2(Vector3.Dot(hit, dragAxes[(dragAxis + 2) % 3]),
                    Vector3.Dot(hit, dragAxes[(dragAxis + 1) % 3])) * Mathf.Rad2Deg;
            }
            Vector2 center = preview.ScreenPoint(dragOrigin, screenView), p = ScreenMouse - center;
            return Mathf.Atan2(-p.y, p.x) * Mathf.Rad2Deg;
        }
        void UpdateGizmoDrag()
        {
            if (preview == null || SelectionTransform == null) { EndPointer(true); return; }
            Vector2 mouse = ScreenMouse; Ray ray = preview.Ray(mouse, screenView);
            // Nothing is written until the mouse has moved about 0.7 pixels (squared distance
            // 0.5), so a plain click leaves dragChanged false and EndPointer undoes the
            // checkpoint.
            Vector2 delta = mouse - dragStart; if (delta.sqrMagnitude < .5f && !dragChanged) return;
            dragChanged = true;
            if (dragMode == 1) {
                float angle = RingAngle(ray);
                // Per-frame angle changes are summed through AngleDelta rather than taking end
                // minus start, so crossing the ±180° seam of Atan2 does not jump; the total is
                // snapped and applied about the axis in the parent's frame, before the start
                // rotation.
                dragAngle += ManipulationMath.AngleDelta(dragPreviousAngle, angle);
                dragPreviousAngle = angle;
                float step = ManipulationMath.Snap(dragAngle, rotateSnap, snap);
                Vector3 parentAxis = Quaternion.Inverse(dragParentRotation) * dragAxisWorld;
                EditSession.SetRotation(selected, Quaternion.AngleAxis(step, parentAxis) * dragRotation);
            } else if (dragMode == 2) {
                // Scale follows mouse travel along the axis's screen direction and is applied to
                // the start scale; handle 6 scales all three components.
                float factor = ManipulationMath.ScaleFactor(Vector2.Dot(delta, dragScreenDirection), scaleSnap, snap);
                Vector3 v = dragValue;
                if (dragAxis == 6) for (int i = 0; i < 3; i++) v[i] = ManipulationMath.ScaleValue(v[i], factor);
                else v[dragAxis] = ManipulationMath.ScaleValue(v[dragAxis], factor);
                // Ladder scale is capped at 20 per axis, matching the inspector's limit.
                if (selected?.name == "LADDER") for (int i = 0; i < 3; i++) v[i] = Mathf.Min(20f, v[i]);
                EditSession.SetVector(selected, "scale", v);
            } else {
                // If the ray misses the drag plane, axis handles move by screen travel along the
                // axis times the handle size per 90 pixels, and plane handles do not move.
                Vector3 local;
                if (GizmoController.RelativePlanePoint(ray, dragOrigin, dragNormal, out Vector3 hit)) {
                    // Offset is the hit minus the start hit; an axis handle keeps the snapped
                    // component along its axis, a plane handle the snapped components along its
                    // two axes, for example handle 3 uses axes 1 and 2.
                    Vector3 distance = hit - dragPoint;
                    if (dragAxis < 3)
                        local = dragAxisWorld * ManipulationMath.Snap(Vector3.Dot(distance, dragAxisWorld), moveSnap, snap);
                    else {
                        Vector3 first = dragAxes[(dragAxis - 3 + 1) % 3], second = dragAxes[(dragAxis - 3 + 2) % 3];
                        local = first * ManipulationMath.Snap(Vector3.Dot(distance, first), moveSnap, snap)
                            + second * ManipulationMath.Snap(Vector3.Dot(distance, second), moveSnap, snap);
                    }
                } else local = dragAxis < 3 ? dragAxisWorld * ManipulationMath.Snap(
                    Vector2.Dot(delta, dragScreenDirection) * dragSize / 90f, moveSnap, snap) : Vector3.zero;
                // Position is always the start value plus this frame's offset in the parent frame,
                // so errors do not build up over frames.
                EditSession.SetVector(selected, "position", dragValue + dragParentInverse.MultiplyVector(local));
            }
            // The preview is updated in place rather than through dirtyPreview, so dragging avoids
            // a full rebuild; field text is dropped so the inspector shows the new values.
            if (selectedItem?.EVAItem == true) preview.UpdateEVA(selectedItem);
            else if (selectedItem?.CameraItem == true) preview.UpdateCamera(selectedItem);
            else Configuration.ApplyTransform(SelectionTransform, selected);
            fields.Clear();
        }
        /// <summary>
        /// Rotates the GUI matrix about the start point to the segment's angle, draws a 2-pixel
        /// white strip as long as the segment, then restores the matrix.
        /// </summary>
        static void Line(Vector2 from, Vector2 to)
        {
            Matrix4x4 matrix = GUI.matrix; Vector2 d = to - from;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, from);
            GUI.DrawTexture(new Rect(from.x, from.y, d.magnitude, 2), Texture2D.whiteTexture);
            GUI.matrix = matrix;
        }
        /// <summary>
        /// Ignored while a pointer action owns the mouse or when the event is outside the viewport;
        /// right drag orbits, middle drag pans, the wheel zooms.
        /// </summary>
        void HandlePreviewInput(Rect rect)
        {
            Event e = Event.current;
            if (PointerActive) return;
            if (!rect.Contains(e.mousePosition)) return;
            if (e.type == EventType.ScrollWheel) { preview.Zoom(e.delta.y); e.Use(); }
            else if (e.type == EventType.MouseDrag && e.button == 1) { preview.Orbit(e.delta); e.Use(); }
            else if (e.type == EventType.MouseDrag && e.button == 2) { preview.Pan(e.delta); e.Use(); }
            else if (e.type == EventType.MouseDown && e.button == 0) {
                // In the EVA panel only EVA points are picked; in Camera mode cameras are tried
                // first; outside the EVA panel a miss falls back to ordinary items. The click is
                // consumed even when nothing is hit.
                Preview.Item item = !evaPanel ? (connections ? preview.PickCamera(e.mousePosition, rect) : null)
                    : preview.PickEVA(e.mousePosition, rect);
                if (item == null && !evaPanel) item = preview.Pick(e.mousePosition, rect);
                if (item != null) Select(item); e.Use();
            }
        }
        /// <summary>
        /// Turns any exception into the status message and a log entry instead of letting it escape
        /// OnGUI; changes made before the throw stay.
        /// </summary>
        void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { message = e.Message; Log.Error("Editor operation: " + message, e); }
        }
    }
}
