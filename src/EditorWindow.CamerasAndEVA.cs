/*
 * Draws the camera and EVA panels of the editor window and their viewport markers. Cameras are
 * CAMERA nodes under INTEGRATION in session.Data. EVA points are HATCH and EXIT nodes inside PORT
 * nodes, plus LADDER nodes, all under EVA. Selection is held in selectedKey, and selected and
 * selectedItem are found again from it through FindSelected and preview.Items; fields caches text
 * inputs per key and is cleared when the selection moves. Edits either call session.Checkpoint and
 * change nodes in place, or build a validated copy for session.Replace, and both paths end with
 * Changed(false).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace UniversalIVAEditor
{
    sealed partial class EditorWindow
    {
        /// <summary>
        /// Matches a camera selection to the current CAMERA nodes: CameraPlacement.RestoreSelection
        /// gets the current keys and the rename history, and a null result clears the selection.
        /// </summary>
        void RestoreCameraSelection()
        {
            // Non-camera selections are left as they are.
            if (!selectedKey.StartsWith("camera:")) return;
            // A missing INTEGRATION node gives an empty array, so the stored key can still resolve
            // to nothing and be cleared.
            ConfigNode[] cameras = session.Data.GetNode("INTEGRATION")?.GetNodes("CAMERA") ?? new ConfigNode[0];
            selectedKey = CameraPlacement.RestoreSelection(
                selectedKey, cameras.Select(Key).ToArray(), cameraRenames) ?? "";
            if (selectedKey.Length == 0) { selected = null; selectedItem = null; fields.Clear(); return; }
            selected = FindSelected();
            selectedItem = preview?.Items.FirstOrDefault(i => Key(i.Node) == selectedKey);
            // Only a missing data node clears the selection; selectedItem may stay null when there
            // is no preview.
            if (selected == null) { selectedKey = ""; selectedItem = null; fields.Clear(); return; }
            if (mode == 2) { mode = 0; hoverAxis = -1; }
        }
        /// <summary>
        /// Ends any active pointer interaction before switching, and clears fields so the previous
        /// camera's text inputs are not shown for this one.
        /// </summary>
        void SelectCamera(ConfigNode node)
        {
            EndPointer(true);
            selectedKey = Key(node); selected = node;
            selectedItem = preview?.Items.FirstOrDefault(i => Key(i.Node) == selectedKey);
            fields.Clear();
            // When debug logging is on, selecting a camera that is not Simple switches the panel
            // to Advanced so its source can be edited.
            if (Log.DebugEnabled && !CameraPlacement.Simple(node)) cameraAdvanced = true;
            if (mode == 2) { mode = 0; hoverAxis = -1; }
        }
        /// <summary>
        /// Builds a copy of the session data in which the camera whose slot value equals the
        /// original's is swapped for a copy of the replacement. Validation runs on the copy before
        /// anything in the session changes.
        /// </summary>
        void ReplaceCamera(ConfigNode original, ConfigNode replacement)
        {
            ConfigNode next = Configuration.Copy(session.Data);
            ConfigNode integration = next.GetNode("INTEGRATION");
            ConfigNode[] cameras = integration.GetNodes("CAMERA");
            // All cameras are removed and then re-added in their old order, so the edited camera
            // keeps its position in the list.
            integration.RemoveNodes("CAMERA");
            foreach (ConfigNode camera in cameras)
                integration.AddNode(Configuration.Copy(
                    camera.GetValue("slot") == original.GetValue("slot") ? replacement : camera));
            IntegrationConfiguration.Validate(next);
            EndPointer(true);
            // A changed key, for example after the slot is edited, is stored as an old-to-new pair
            // for RestoreCameraSelection. Past 64 entries the oldest pair is dropped.
            if (Key(original) != Key(replacement)) {
                cameraRenames.Add(new KeyValuePair<string, string>(Key(original), Key(replacement)));
                if (cameraRenames.Count > 64) cameraRenames.RemoveAt(0);
            }
            session.Replace(next);
            // Only the key is set here; DrawConnections finds the new node again on its next draw.
            selectedKey = Key(replacement);
            Changed(false);
        }
        /// <summary>
        /// Draws the camera panel in this order: Simple/Advanced toggle (debug only), slot picker,
        /// Add button, camera list, then an inspector for the selected camera in one of three
        /// forms.
        /// </summary>
        void DrawConnections()
        {
            GUILayout.Label("Camera");
            if (Log.DebugEnabled) {
                int modeIndex = GUILayout.Toolbar(cameraAdvanced ? 1 : 0, new[] { "Simple", "Advanced" });
                // Switching modes clears fields so the Simple and Advanced inputs never reuse each
                // other's cached text.
                if (modeIndex == 1 != cameraAdvanced) { EndPointer(true); cameraAdvanced = modeIndex == 1; fields.Clear(); }
            }
            // Advanced only takes effect while debug logging is on, so a leftover cameraAdvanced
            // flag does nothing otherwise.
            bool advanced = Log.DebugEnabled && cameraAdvanced;
            string[] slots = IntegrationConfiguration.Slots(session.Layout, catalog).ToArray();
            ConfigNode[] usedCameras = session.Data.GetNode("INTEGRATION")?.GetNodes("CAMERA") ?? new ConfigNode[0];
            // Slots that are already used still appear, but their buttons are disabled and
            // labelled "(assigned)".
            string[] choices = CameraPlacement.SlotChoices(
                slots, usedCameras.Select(n => n.GetValue("slot")).ToArray());
            GUILayout.Label("Choose slot to add");
            foreach (string slot in choices) {
                bool used = usedCameras.Any(n => n.GetValue("slot") == slot);
                bool wasEnabled = GUI.enabled;
                GUI.enabled = wasEnabled && !used;
                // Clicking the slot that is already chosen does not unselect it.
                if (GUILayout.Toggle(cameraSlotChoice == slot, slot + (used ? " (assigned)" : ""), "Button")
                    && cameraSlotChoice != slot) cameraSlotChoice = slot;
                // GUI.enabled is restored after each button so one disabled slot does not disable
                // the rest.
                GUI.enabled = wasEnabled;
            }
            // Adding needs a free chosen slot and a preview, because the spawn position comes from
            // the preview.
            GUI.enabled = cameraSlotChoice != null
                && !usedCameras.Any(n => n.GetValue("slot") == cameraSlotChoice) && preview != null;
            // A new camera starts as an enabled rpm camera with a local source, at the preview's
            // camera spawn point, with identity rotation.
            if (GUILayout.Button("Add camera")) Run(() => {
                Vector3 spawn = preview.SpawnCameraPosition();
                ConfigNode camera = new ConfigNode("CAMERA");
                camera.AddValue("slot", cameraSlotChoice);
                camera.AddValue("provider", "rpm");
                camera.AddValue("source", "local");
                camera.AddValue("enabled", "true");
                EditSession.SetVector(camera, "position", spawn);
                EditSession.SetRotation(camera, Quaternion.identity);
                ConfigNode next = Configuration.Copy(session.Data);
                (next.GetNode("INTEGRATION") ?? next.AddNode("INTEGRATION")).AddNode(camera);
                IntegrationConfiguration.Validate(next);
                EndPointer(true);
                session.Replace(next);
                // The slot choice is cleared, so each add needs a fresh pick.
                selectedKey = Key(camera); cameraSlotChoice = null;
                Changed(false);
                if (mode == 2) mode = 0;
                message = "Camera added. Export to save or Apply for Part to activate.";
            }); GUI.enabled = true;
            foreach (ConfigNode camera in usedCameras) {
                bool isSelected = selectedKey == Key(camera);
                if (GUILayout.Toggle(isSelected, camera.GetValue("slot")
                    + (camera.GetValue("enabled") == "false" ? " (disabled)" : ""), "Button") && !isSelected)
                    SelectCamera(camera);
            }
            // The selected node is looked up again on each draw, because ReplaceCamera and Remove
            // replace or drop node references.
            selected = FindSelected();
            if (selected?.name != "CAMERA") return;
            ConfigNode data = selected;
            // Field keys are scoped per slot; for slot "left" the provider input is stored under
            // "camera:left:provider".
            string key = "camera:" + data.GetValue("slot") + ":";
            selectedItem = preview?.Items.FirstOrDefault(i => Key(i.Node) == selectedKey);
            if (selectedItem?.Error != null) GUILayout.Label(selectedItem.Error);
            else if (selectedItem?.ReadOnly == true) GUILayout.Label("Existing source position (read-only).");
            // A non-Simple camera in Simple mode can only be converted; Simple cameras get
            // position and rotation fields; Advanced mode shows the full editor.
            if (!advanced && !CameraPlacement.Simple(data)) {
                GUILayout.Label("This camera uses an Advanced source.");
                // Conversion reads the preview item's transform, so it is disabled while there is
                // no transform or the item has an error.
                GUI.enabled = selectedItem?.Transform != null && selectedItem.Error == null;
                if (GUILayout.Button("Convert to Local camera")) Run(() => {
                    ConfigNode replacement = preview.LocalCamera(selectedItem);
                    ReplaceCamera(data, replacement);
                    message = "Local camera set. Undo restores the previous source.";
                });
                GUI.enabled = true;
            }
            else if (!advanced) {
                // The Enable button appears only when enabled is literally "false", the same test
                // the list uses for "(disabled)".
                if (data.GetValue("enabled") == "false" && GUILayout.Button("Enable camera")) Run(() => {
                    ConfigNode next = Configuration.Copy(data);
                    next.SetValue("enabled", "true", true);
                    ReplaceCamera(data, next);
                });
                // Position and rotation inputs are disabled until the preview has a transform for
                // the camera without an error.
                GUI.enabled = selectedItem?.Transform != null && selectedItem.Error == null;
                VectorFields("Position", "position", Configuration.Vector(data, "position", Vector3.zero));
                VectorFields("Rotation °", "euler", Configuration.Rotation(data, "rotation").eulerAngles);
                GUI.enabled = true;
            }
            else DrawAdvancedCamera(data, key);
            // Removal uses a checkpoint and changes the live data in place, instead of going
            // through a validated copy.
            if (GUILayout.Button("Remove camera")) {
                EndPointer(true);
                session.Checkpoint();
                session.Data.GetNode("INTEGRATION").RemoveNode(data);
                selectedKey = ""; selectedItem = null; Changed(false);
            }
        }
        /// <summary>
        /// Draws the Advanced editor. Provider and source choices are written into fields each
        /// frame, and "Update camera" builds a copy of the node from them and passes it to
        /// ReplaceCamera.
        /// </summary>
        void DrawAdvancedCamera(ConfigNode node, string key)
        {
            int providerIndex = GUILayout.SelectionGrid(
                CameraFieldIndex(key, "provider", node.GetValue("provider"), new[] { "rpm", "hullcam" }),
                new[] { "RPM video", "HullCam switching" }, 1);
            // Any index other than 0 means hullcam.
            string provider = providerIndex == 0 ? "rpm" : "hullcam";
            fields[key + "provider"] = provider;
            string[] sources = provider == "rpm"
                ? new[] { "local", "existing-rpm", "existing-hullcam" }
                : new[] { "local", "existing-hullcam" };
            string[] labels = provider == "rpm"
                ? new[] { "Local position", "Existing RPM", "Existing HullCam" }
                : new[] { "Local position", "Existing HullCam" };
            // The source list depends on the provider. A cached source that is missing from the
            // list, such as existing-rpm after switching to hullcam, falls back to index 0, which
            // is local.
            int sourceIndex = GUILayout.SelectionGrid(
                CameraFieldIndex(key, "source", node.GetValue("source"), sources), labels, 1);
            string source = sources[sourceIndex];
            fields[key + "source"] = source;
            ConnectionField(key, "slot", node.GetValue("slot"));
            if (source == "local") ConnectionField(key, "anchor", node.GetValue("anchor") ?? "",
                "Blank uses the part model root; offsets use anchor axes.");
            else {
                ConnectionField(key, "camera", node.GetValue("camera") ?? "");
                // Each listed runtime camera id gets a button that fills the camera text field.
                foreach (string id in RuntimeCameras.Choices(partTarget.part, source))
                    if (GUILayout.Button("Use " + id)) fields[key + "camera"] = id;
            }
            // For hullcam with an existing HullCam source, no position or rotation is edited, and
            // Update writes zeros for both.
            bool readOnly = provider == "hullcam" && source == "existing-hullcam";
            if (!readOnly) {
                ConnectionField(key, "position", node.GetValue("position") ?? "0,0,0");
                Vector3 euler = Configuration.Rotation(node, "rotation").eulerAngles;
                // Round-trip "R" formatting in the invariant culture keeps decimal points rather
                // than locale commas, which would clash with the comma separators.
                ConnectionField(key, "rotation degrees",
                    string.Join(",", new[] { euler.x, euler.y, euler.z }.Select(v => v.ToString(
                        "R", CultureInfo.InvariantCulture))));
            }
            if (GUILayout.Button("Update camera")) Run(() => {
                ConfigNode next = Configuration.Copy(node);
                // Updating always enables the camera.
                next.SetValue("slot", fields[key + "slot"], true); next.SetValue("enabled", "true", true);
                next.SetValue("provider", provider, true); next.SetValue("source", source, true);
                // Both anchor and camera are removed first and only the one matching the source is
                // written back, so switching sources leaves no stale key.
                next.RemoveValue("anchor"); next.RemoveValue("camera");
                if (source == "local") next.SetValue("anchor", fields[key + "anchor"], true);
                else next.SetValue("camera", fields[key + "camera"], true);
                // Numbers parses three components from the text input.
                float[] position = readOnly ? new[] { 0f, 0f, 0f }
                    : Configuration.Numbers(fields[key + "position"], 3);
                float[] euler = readOnly ? new[] { 0f, 0f, 0f }
                    : Configuration.Numbers(fields[key + "rotation degrees"], 3);
                EditSession.SetVector(next, "position", new Vector3(position[0], position[1], position[2]));
                EditSession.SetRotation(next, Quaternion.Euler(euler[0], euler[1], euler[2]));
                ReplaceCamera(node, next);
                message = "Camera updated. Export to save or Apply for Part to activate.";
            });
        }
        /// <summary>
        /// Stores the fallback on first use, then returns the cached value's index in options, or 0
        /// when the value is not one of them.
        /// </summary>
        int CameraFieldIndex(string key, string name, string fallback, string[] options)
        {
            if (!fields.ContainsKey(key + name)) fields[key + name] = fallback;
            return Math.Max(0, Array.IndexOf(options, fields[key + name]));
        }
        /// <summary>
        /// The fallback is stored only once, so typed text stays across frames until fields is
        /// cleared. The control name "UIVA:" plus the id lets this text field be found by name.
        /// </summary>
        void ConnectionField(string key, string name, string fallback, string tooltip = "")
        {
            string id = key + name; if (!fields.ContainsKey(id)) fields[id] = fallback;
            GUILayout.Label(new GUIContent(name, tooltip));
            GUI.SetNextControlName("UIVA:" + id); fields[id] = GUILayout.TextField(fields[id]);
        }
        /// <summary>
        /// Draws camera gizmos on repaint: a square frame, a forward arrow, four frustum lines and
        /// a red "N" above each camera. The selected camera is orange, disabled ones gray, the rest
        /// blue.
        /// </summary>
        void DrawCameraMarkers(Rect rect)
        {
            if (Event.current.type != EventType.Repaint || preview == null) return;
            Color previousColor = GUI.color;
            // The label style is built once from the current skin and reused afterwards.
            if (cameraNorthStyle == null) {
                cameraNorthStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold, fontSize = 15 };
                cameraNorthStyle.normal.textColor = Color.red;
            }
            // Clipping makes rect's corner the origin, so points are projected into a rect of the
            // same size placed at zero.
            GUI.BeginClip(rect);
            try {
                Rect local = new Rect(0f, 0f, rect.width, rect.height);
                foreach (Preview.Item item in preview.Items.Where(i => i.CameraItem)) {
                    float size = preview.CameraMarkerSize(item, local);
                    // A size of zero or less skips the marker.
                    if (size <= 0f) continue;
                    Transform marker = item.Transform;
                    Vector3 center = marker.position;
                    Vector3 right = marker.right * size, up = marker.up * size, forward = marker.forward * size;
                    Vector3[] front = { center - right - up, center + right - up,
                        center + right + up, center - right + up };
                    GUI.color = Key(item.Node) == selectedKey ? new Color(1f, .7f, .05f)
                        : item.Node.GetValue("enabled") == "false" ? Color.gray
                        : new Color(.1f, .55f, .8f);
                    for (int i = 0; i < 4; i++)
                        Line(preview.ScreenPoint(front[i], local), preview.ScreenPoint(front[(i + 1) % 4], local));
                    // The arrow goes 2.6 sizes ahead, and its head lines fall back 0.6 sizes and
                    // spread 0.45 sizes to each side.
                    Vector3 pivot = center + forward * 2.6f;
                    Vector2 origin = preview.ScreenPoint(center, local),
                        lookPivot = preview.ScreenPoint(pivot, local);
                    Line(origin, lookPivot);
                    Line(lookPivot, preview.ScreenPoint(pivot - forward * .6f + right * .45f, local));
                    Line(lookPivot, preview.ScreenPoint(pivot - forward * .6f - right * .45f, local));
                    // The two low bits of i choose the corner signs: i=3 links the point 0.6 ahead
                    // to the point 2 ahead, 1.4 right and 0.9 up.
                    for (int i = 0; i < 4; i++)
                        Line(preview.ScreenPoint(center + forward * .6f, local),
                            preview.ScreenPoint(center + forward * 2f
                                + right * ((i & 1) == 0 ? -1.4f : 1.4f) + up * ((i & 2) == 0 ? -.9f : .9f), local));
                    GUI.color = Color.white;
                    Vector2 label = preview.ScreenPoint(center + up * 1.7f, local);
                    GUI.Label(new Rect(label.x - 10f, label.y - 10f, 20f, 20f), "N", cameraNorthStyle);
                }
            } finally { GUI.EndClip(); GUI.color = previousColor; }
        }
        /// <summary>
        /// Mode 2 survives only when a ladder is selected.
        /// </summary>
        void SelectEVA(ConfigNode node)
        {
            EndPointer(true);
            selectedKey = Key(node); selected = node; fields.Clear();
            selectedItem = preview?.Items.FirstOrDefault(i => Key(i.Node) == selectedKey);
            if (node.name != "LADDER" && mode == 2) mode = 0;
        }
        void DrawEVAList()
        {
            // Both add buttons need a session and a preview, since they place new nodes at preview
            // spawn points.
            GUI.enabled = session != null && preview != null;
            if (GUILayout.Button("Add Entrance")) Run(() => {
                EndPointer(true);
                session.Checkpoint();
                ConfigNode eva = session.Data.GetNode("EVA") ?? session.Data.AddNode("EVA");
                // A new entrance is a PORT made from both spawn points, and the selection moves to
                // its HATCH.
                ConfigNode port = EVAConfiguration.NewPort(preview.SpawnPosition(), preview.SpawnCameraPosition());
                eva.AddNode(port);
                selectedKey = Key(port.GetNode("HATCH"));
                if (mode == 2) mode = 0;
                Changed(false);
                message = "Place Internal Entry inside and External Entry outside. Arrow head: EVA Entry; tail: IVA Entry.";
            });
            if (GUILayout.Button("Add Ladder area")) Run(() => {
                EndPointer(true);
                session.Checkpoint();
                ConfigNode eva = session.Data.GetNode("EVA") ?? session.Data.AddNode("EVA");
                ConfigNode ladder = eva.AddNode("LADDER");
                // The id is a 32-digit hex GUID, and the list shows its first six characters.
                ladder.AddValue("id", Guid.NewGuid().ToString("N"));
                EditSession.SetVector(ladder, "position", preview.SpawnCameraPosition());
                EditSession.SetRotation(ladder, Quaternion.identity);
                // Default ladder size is 0.4 m wide, 1 m high and 0.3 m deep.
                EditSession.SetVector(ladder, "scale", new Vector3(.4f, 1f, .3f));
                selectedKey = Key(ladder);
                Changed(false);
                message = "Ladder area added. Place it over the EVA spawn marker to allow grabbing.";
            });
            GUI.enabled = true;
            // session may be null here, so the lookups are null-conditional and fall back to empty
            // arrays.
            foreach (ConfigNode port in session?.Data.GetNode("EVA")?.GetNodes("PORT") ?? new ConfigNode[0]) {
                GUILayout.Label(EVAConfiguration.EntranceTitle(port) + " ["
                    + port.GetValue("id").Substring(0, Math.Min(6, port.GetValue("id").Length)) + "]");
                foreach (string openingKind in new[] { "HATCH", "EXIT" }) {
                    ConfigNode node = port.GetNode(openingKind);
                    if (node == null) continue;
                    bool isSelected = selectedKey == Key(node);
                    if (GUILayout.Toggle(isSelected,
                        openingKind == "HATCH" ? "Internal Entry" : "External Entry", "Button") && !isSelected)
                        SelectEVA(node);
                }
            }
            foreach (ConfigNode ladder in session?.Data.GetNode("EVA")?.GetNodes("LADDER")
                ?? new ConfigNode[0]) {
                bool isSelected = selectedKey == Key(ladder);
                if (GUILayout.Toggle(isSelected,
                    "Ladder " + ladder.GetValue("id").Substring(0, Math.Min(6, ladder.GetValue("id").Length)),
                    "Button") && !isSelected) SelectEVA(ladder);
            }
        }
        /// <summary>
        /// Inspector for the selected EVA point: position, rotation, ladder size, port boarding
        /// toggle and delete.
        /// </summary>
        void DrawEVAInspector()
        {
            selected = FindSelected();
            selectedItem = preview?.Items.FirstOrDefault(i => Key(i.Node) == selectedKey);
            if (!EVAConfiguration.Point(selected)) { GUILayout.Label("Select an Entry or add an Entrance."); return; }
            GUILayout.Label(selected.name == "HATCH" ? "Internal Entry — IVA local"
                : selected.name == "EXIT" ? "External Entry — part model local" : "Ladder — part model local");
            GUILayout.Label(selected.name == "HATCH" ? "Head: EVA Entry · Tail: IVA Entry. Return: 0.3 m inward."
                : selected.name == "EXIT" ? "Head: EVA Entry · Tail: IVA Entry. Spawn: 0.18 m outward."
                : "Facing arrow: Kerbal view direction. Up: climb axis.");
            VectorFields("Position (m)", "position", Configuration.Vector(selected, "position", Vector3.zero));
            VectorFields("Rotation °", "euler", Configuration.Rotation(selected, "rotation").eulerAngles);
            if (selected.name == "LADDER")
                VectorFields("Width / height / depth (m)", "scale", EVAConfiguration.Size(selected));
            ConfigNode port = EVAConfiguration.Port(session.Data, selected);
            if (port != null) {
                // A missing boarding value counts as allowed; only "false" blocks boarding.
                bool allow = port.GetValue("boarding") != "false";
                bool toggled = GUILayout.Toggle(allow, "Allow boarding from outside");
                if (toggled != allow) { session.Checkpoint(); port.SetValue("boarding", toggled ? "true" : "false", true); Changed(false); }
            }
            if (GUILayout.Button(selected.name == "LADDER" ? "Delete Ladder" : "Delete Entrance")) {
                EndPointer(true);
                session.Checkpoint();
                // Deleting an entry removes its whole port with both entries. When no port is
                // found, the selected node itself is removed from EVA.
                session.Data.GetNode("EVA").RemoveNode(port ?? selected);
                selectedKey = ""; selectedItem = null; Changed(false);
            }
            GUILayout.Label("Apply for Part activates these points for this part type.");
        }
        /// <summary>
        /// Skips points at or behind the near clip plane, where projecting would put the label in
        /// the wrong place.
        /// </summary>
        void MarkerLabel(Vector3 point, string text, Rect rect, bool right)
        {
            if (Vector3.Dot(point - preview.Camera.transform.position, preview.Camera.transform.forward) <= preview.Camera.nearClipPlane) return;
            Vector2 position = preview.ScreenPoint(point, rect);
            // "Up" is placed 12 px left of the point and is 40 px wide. Right labels start 7 px
            // right of the point, and left labels are 98 px wide and start 100 px to its left, so
            // their text ends near the point.
            GUI.Label(new Rect(position.x + (text == "Up" ? -12 : right ? 7 : -100), position.y - 10, text == "Up" ? 40 : 98, 22), text);
        }
        /// <summary>
        /// Clips a segment against a plane at 1.1 times the near clip distance along the camera's
        /// forward axis, then draws the part in front of it.
        /// </summary>
        void MarkerLine(Vector3 start, Vector3 end, Rect rect)
        {
            Camera camera = preview.Camera; float near = camera.nearClipPlane * 1.1f;
            float startDepth = Vector3.Dot(start - camera.transform.position, camera.transform.forward);
            float endDepth = Vector3.Dot(end - camera.transform.position, camera.transform.forward);
            // When both ends are in front of the plane, the segment is drawn as is.
            if (startDepth < near && endDepth < near) return;
            // The same interpolation factor is measured from start in both branches. With near
            // 0.11, startDepth 0 and endDepth 2, t is 0.055, so start moves 5.5% toward end.
            if (startDepth < near) start = Vector3.Lerp(start, end, (near - startDepth) / (endDepth - startDepth));
            else if (endDepth < near) end = Vector3.Lerp(start, end, (near - startDepth) / (endDepth - startDepth));
            Line(preview.ScreenPoint(start, rect), preview.ScreenPoint(end, rect));
        }
        /// <summary>
        /// Draws EVA gizmos on repaint. Ladders are boxes with a facing arrow; entries are squares
        /// with an IVA-to-EVA arrow. EXIT entries also get a spawn cross and a gray link to their
        /// port's HATCH.
        /// </summary>
        void DrawEVAMarkers(Rect rect)
        {
            if (Event.current.type != EventType.Repaint || preview == null) return;
            Color previousColor = GUI.color;
            GUI.BeginClip(rect);
            try {
                Rect local = new Rect(0, 0, rect.width, rect.height);
                foreach (Preview.Item item in preview.Items.Where(i => i.EVAItem)) {
                    float size = preview.CameraMarkerSize(item, local); if (size <= 0f) continue;
                    GUI.color = Key(item.Node) == selectedKey ? Color.yellow : item.Node.name == "HATCH" ? Color.cyan
                        : item.Node.name == "EXIT" ? new Color(1f, .5f, .15f) : Color.green;
                    Transform p = item.Transform;
                    Vector2 center = preview.ScreenPoint(p.position, local); Vector3[] points;
                    if (item.Node.name == "LADDER") {
                        Vector3 extent = EVAConfiguration.Size(item.Node) * .5f;
                        // Each of the three low bits of the corner index picks the sign of one
                        // axis of the half-size, and EVAWorldPoint turns that offset into a world
                        // point.
                        points = Enumerable.Range(0, 8).Select(i => preview.EVAWorldPoint(item,
                            Vector3.Scale(extent, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                                (i & 4) == 0 ? -1 : 1)))).ToArray();
                        // Each edge joins two corners that differ in one bit, and is drawn only
                        // from the corner where that bit is 0, giving 12 edges.
                        for (int i = 0; i < 8; i++) for (int bit = 1; bit <= 4; bit *= 2)
                            if ((i & bit) == 0) MarkerLine(points[i], points[i | bit], local);
                    }
                    else {
                        Vector3 right = p.right * size, up = p.up * size;
                        points = new[] { p.position - right - up, p.position + right - up,
                            p.position + right + up, p.position - right + up };
                        for (int i = 0; i < 4; i++) MarkerLine(points[i], points[(i + 1) % 4], local);
                    }
                    // Ladders face external space; EVA points show direction and current/other sides.
                    if (item.Node.name == "LADDER") {
                        Vector3 arrowTip = p.position + p.forward * size * 4f;
                        MarkerLine(p.position, arrowTip, local);
                        foreach (Vector3 side in new[] { p.right, -p.right, p.up, -p.up })
                            MarkerLine(arrowTip, arrowTip - p.forward * size + side * size * .55f, local);
                        MarkerLabel(arrowTip, "Facing", local, true);
                    } else {
                        // The outward axis is turned by the marker's rotation. The line runs from
                        // the IVA tail to the EVA head, and only the head gets arrow lines.
                        Vector3 outward = p.rotation * EVAConfiguration.OutwardAxis(item.Node.name);
                        Vector3 eva = p.position + outward * size * 4f, iva = p.position - outward * size * 4f;
                        MarkerLine(eva, iva, local);
                        MarkerLine(eva, eva - outward * size + p.right * size * .55f, local);
                        MarkerLine(eva, eva - outward * size - p.right * size * .55f, local);
                        MarkerLabel(eva, "EVA Entry", local, true); MarkerLabel(iva, "IVA Entry", local, false);
                    }
                    MarkerLabel(p.position + p.up * size * 2f, "Up", local, true);
                    if (item.Node.name == "EXIT") {
                        // The cross marks the local point 0.18 forward of the EXIT, with 4 px
                        // arms.
                        Vector2 spawn = preview.ScreenPoint(preview.EVAWorldPoint(item, Vector3.forward * .18f), local);
                        Line(spawn - Vector2.one * 4, spawn + Vector2.one * 4);
                        Line(spawn + new Vector2(-4, 4), spawn + new Vector2(4, -4));
                        // When the EXIT's port has a HATCH with a preview item, a translucent gray
                        // line links the two entries.
                        ConfigNode port = EVAConfiguration.Port(session.Data, item.Node);
                        Preview.Item inside = preview.Items.FirstOrDefault(i => i.Node == port?.GetNode("HATCH"));
                        if (inside != null) { GUI.color = new Color(.5f, .5f, .5f, .7f);
                            MarkerLine(p.position, inside.Transform.position, local); }
                    }
                }
            } finally { GUI.EndClip(); GUI.color = previousColor; }
        }
    }
}
