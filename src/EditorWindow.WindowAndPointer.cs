/*
 * Draws the main editor window and runs mouse-driven pointer actions: window resizing, splitter
 * drags and gizmo drags. DrawWindow lays out the toolbar, the three columns of list, 3D viewport
 * and inspector, and the Apply and Reset row. A pointer action starts on a mouse-down here, is
 * advanced from Update by UpdatePointer using screen mouse coordinates, and ends in EndPointer,
 * which keeps the result or restores the start state. PointerActive blocks other mouse input while
 * one runs.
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
        readonly List<KeyValuePair<string, string>> cameraRenames = new List<KeyValuePair<string, string>>();
        string presetAuthor = "";
        string presetDescription = "";
        bool localAxes = true;
        bool thumbnailGrid = true;
        /// <summary>
        /// Pixel widths; OnGUI clamps them each frame to 170 up to 32% and 210 up to 35% of the
        /// window width.
        /// </summary>
        float sidebarWidth = 240, inspectorWidth = 280;
        /// <summary>
        /// −1 means no gizmo handle under the mouse.
        /// </summary>
        int hoverAxis = -1;
        readonly GizmoController gizmos = new GizmoController();
        readonly PropThumbnailCache thumbnails = new PropThumbnailCache();
        string fileFolder = Catalog.UserDirectory;
        Rect window = new Rect(30, 75, 1100, 740);
        string search = "";
        string message = "";
        string filename = "my-iva.cfg";
        string importPath = "";
        bool showExterior = true;
        string selectedKey = "";
        float exteriorTransparency = 82f;
        /// <summary>
        /// Snap steps in metres, degrees and scale units.
        /// </summary>
        float moveSnap = 0.01f, rotateSnap = 5f, scaleSnap = 0.05f;
        bool snap = true;
        /// <summary>
        /// Handle of the active gizmo drag; −1 when none, and any value from 0 up makes
        /// PointerActive true.
        /// </summary>
        int dragAxis = -1;
        /// <summary>
        /// Text of editable fields by field id, kept between redraws so typing is not overwritten;
        /// cleared whenever the values behind it change.
        /// </summary>
        readonly Dictionary<string, string> fields = new Dictionary<string, string>();

        void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("IVA : " + (partTarget?.part.partInfo.title ?? "select target")))
                choosingTarget = !choosingTarget;
            if (GUILayout.Button("Close", GUILayout.Width(55))) {
                Close(); GUILayout.EndHorizontal(); return;
            }
            GUILayout.EndHorizontal();
            // Until a target exists only crewed parts of the current ship are listed, numbered
            // from 1; Begin runs through Run, so a failure shows as a message.
            if (choosingTarget || partTarget == null) {
                GUILayout.Label("Choose a crewed part. Apply affects its part type.");
                listScroll = GUILayout.BeginScrollView(listScroll);
                var crewedParts = EditorLogic.fetch.ship.parts.Where(p => p.CrewCapacity > 0).ToArray();
                for (int index = 0; index < crewedParts.Length; index++) {
                    Part p = crewedParts[index];
                    if (GUILayout.Button("#" + (index + 1) + "  " + p.partInfo.title + "  (" + p.partInfo.name + ")"))
                        Run(() => { Begin(new PartTarget(p), propsMode); });
                }
                if (crewedParts.Length == 0) GUILayout.Label("Place a crewed part first.");
                GUILayout.EndScrollView();
                DrawResize();
                GUI.DragWindow(new Rect(0, 0, window.width, 20));
                return;
            }
            GUILayout.BeginHorizontal();
            // These toggles act as radio buttons: each returns true while shown on, so the extra
            // condition calls SetEditorMode only when leaving another mode.
            if (GUILayout.Toggle(!propsMode && !connections && !evaPanel, "IVA placement", "Button",
                GUILayout.Width(120)) && (propsMode || connections || evaPanel)) SetEditorMode(false);
            if (GUILayout.Toggle(propsMode && !connections && !evaPanel, "Props", "Button", GUILayout.Width(75))
                && (!propsMode || connections || evaPanel)) SetEditorMode(true);
            bool newConnections = GUILayout.Toggle(connections, "Camera", "Button", GUILayout.Width(75));
            if (newConnections != connections) {
                EndPointer(true); connections = newConnections; evaPanel = false;
                if (EVAConfiguration.Point(selected)) ClearCameraSelection();
                if (!connections && selected?.name == "CAMERA") ClearCameraSelection();
            }
            bool newEVA = GUILayout.Toggle(evaPanel, "EVA", "Button", GUILayout.Width(55));
            if (newEVA != evaPanel) { EndPointer(true); evaPanel = newEVA; connections = false; ClearCameraSelection(); }
            // Undo and Redo are disabled while their stack is empty.
            GUI.enabled = session != null && session.UndoStack.Count > 0;
            if (GUILayout.Button("Undo", GUILayout.Width(55))) { session.Undo(); Changed(false); }
            GUI.enabled = session != null && session.RedoStack.Count > 0;
            if (GUILayout.Button("Redo", GUILayout.Width(55))) { session.Redo(); Changed(false); }
            GUI.enabled = true;
            filesPanel = GUILayout.Toggle(filesPanel, "User Presets", "Button", GUILayout.Width(110));
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(GUILayout.Width(190));
            bool debug = GUILayout.Toggle(Log.DebugEnabled, "Debug");
            if (debug != Log.DebugEnabled) {
                // Turning Debug off also leaves advanced camera mode.
                EndPointer(true); Log.DebugEnabled = debug; if (!debug) cameraAdvanced = false; fields.Clear();
            }
            GUILayout.Label("Including Experimental Functions");
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Below 1250 pixels the toolbar narrows its buttons and moves the transparency slider
            // to its own row.
            bool compact = window.width < 1250f;
            int newMode = mode;
            foreach (int candidate in new[] { 0, 1, 2 }) {
                // Scale is disabled for cameras, hatches and exits; choosing a new mode cancels
                // any drag.
                GUI.enabled = candidate != 2 || (selected?.name != "CAMERA" && selected?.name != "HATCH"
                    && selected?.name != "EXIT");
                if (GUILayout.Toggle(mode == candidate, new[] { "Move", "Rotate", "Scale" }[candidate], "Button",
                    GUILayout.Width(compact ? 65 : 75)) && mode != candidate) newMode = candidate;
            }
            GUI.enabled = true;
            if (newMode != mode) { EndPointer(true); hoverAxis = -1; mode = newMode; }
            GUI.enabled = mode != 2;
            // Scale always uses local axes, so the toggle is forced on and disabled.
            if (mode == 2) localAxes = true;
            localAxes = GUILayout.Toggle(localAxes, "Local axes", GUILayout.Width(compact ? 80 : 85));
            GUI.enabled = true;
            snap = GUILayout.Toggle(snap, "Snap", GUILayout.Width(compact ? 65 : 72));
            GUILayout.Space(10);
            GUILayout.Label("m / ° / scale", GUILayout.Width(compact ? 75 : 85));
            moveSnap = SnapField("moveSnap", moveSnap); rotateSnap = SnapField("rotateSnap", rotateSnap);
            scaleSnap = SnapField("scaleSnap", scaleSnap);
            bool visible = GUILayout.Toggle(showExterior, "Exterior", GUILayout.Width(compact ? 75 : 85));
            if (visible != showExterior) { showExterior = visible; preview?.Exterior(visible); }
            if (!compact) DrawTransparency();
            if (GUILayout.Button("Move Camera to Center", GUILayout.Width(compact ? 145 : 160)))
                preview?.Focus(selectedItem);
            GUILayout.EndHorizontal();
            if (compact && showExterior) {
                GUILayout.BeginHorizontal(); DrawTransparency(); GUILayout.EndHorizontal();
            }
            float fileListHeight = CameraPlacement.FileListHeight(window.height, Log.DebugEnabled);
            // Height left for the columns after the fixed rows. Example: a 1100×740 window is
            // compact; with Exterior on and no presets or debug panel, 740 − 225 − 25 = 490, and
            // the centre width is 1100 − 240 − 280 − 50 = 530.
            float listHeight = Mathf.Max(100, window.height - 225 - (compact && showExterior ? 25 : 0)
                - (filesPanel ? fileListHeight + CameraPlacement.PresetPanelOverhead(window.height) : 0)
                - (Log.DebugEnabled ? 95 : 0 )),
                centerWidth = Mathf.Max(180, window.width - sidebarWidth - inspectorWidth - 50);
            GUILayout.BeginHorizontal(); GUILayout.BeginVertical(GUILayout.Width(sidebarWidth));
            search = GUILayout.TextField(search);
            if (!evaPanel) page = GUILayout.Toolbar(page,
                propsMode ? new[] { "Library", "Placed", "Seats" } : new[] { "Internals", "Seats" });
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(listHeight - 60));
            // Seats is page 2 in Props mode and page 1 otherwise.
            if (evaPanel) DrawEVAList();
            else if (page == (propsMode ? 2 : 1)) DrawSeats();
            else if (propsMode && page == 1) DrawPlaced();
            else if (propsMode) DrawPropLibrary(); else DrawInternals();
            GUILayout.EndScrollView(); GUILayout.EndVertical();
            Splitter(true, listHeight);
            GUILayout.BeginVertical(GUILayout.Width(centerWidth));
            Rect viewport = GUILayoutUtility.GetRect(centerWidth, listHeight - 28);
            // The viewport in screen coordinates is captured on repaint for gizmo dragging, which
            // runs from Update outside GUI events.
            if (Event.current.type == EventType.Repaint)
                screenView = new Rect(window.x + viewport.x, window.y + viewport.y,
                    viewport.width, viewport.height);
            // Handles are processed before HandlePreviewInput so a handle click is consumed before
            // it can count as a selection click; outline and markers are drawn after the image so
            // they sit on top.
            if (preview?.Image != null) {
                if (Event.current.type == EventType.Repaint) {
                    preview.Resize((int)viewport.width, (int)viewport.height);
                    preview.Render();
                }
                DrawHandles(viewport);
                GUI.DrawTexture(viewport, preview.Image, ScaleMode.StretchToFill, false);
                DrawSelection(viewport);
                if (connections) DrawCameraMarkers(viewport);
                if (evaPanel) DrawEVAMarkers(viewport);
                HandlePreviewInput(viewport);
            } else {
                GUI.Box(viewport, previewError ?? "Choose an Internal Space");
                if (previewError != null && GUI.Button(new Rect(viewport.center.x - 60, viewport.center.y + 30, 120, 28), "Retry preview"))
                    dirtyPreview = true;
            }
            GUILayout.Label("RMB orbit · MMB pan · wheel zoom · click select");
            GUILayout.EndVertical();
            Splitter(false, listHeight);
            detailScroll = GUILayout.BeginScrollView(detailScroll, GUILayout.Width(inspectorWidth), GUILayout.Height(listHeight));
            DrawInspector();
            GUILayout.EndScrollView();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Apply for Part")) Run(() => {
                if (session == null) throw new Exception("Choose an IVA first");
                // Writes the session for the part type, takes the library catalog and marks the
                // session saved; the message depends on whether the Reviva integration is
                // installed and available.
                CommitPresetInfo(); partTarget.Commit(session.Data); catalog = PresetStore.Library; session.MarkSaved();
                message = RevivaIntegration.Installed && !RevivaIntegration.Available ? "Preset saved. " + RevivaIntegration.Status
                    : RevivaIntegration.Installed ? "Preset registered in IVA Switch. Select it there to activate." : "Part preset saved externally.";
            });
            // Restores the part's original IVA, drops the session and starts again on the same
            // target.
            if (GUILayout.Button("Reset for Part")) Run(() => { partTarget.RestoreOriginal(); session = null; Begin(partTarget, propsMode); });
            GUILayout.EndHorizontal();
            if (filesPanel) DrawUserPresets();
            // Without Debug only the first non-empty line of the message is shown, prefixed by a
            // notice count when the preview has warnings.
            if (Log.DebugEnabled) {
                GUILayout.TextArea(DiagnosticText(), GUILayout.Height(65));
                if (GUILayout.Button("Copy diagnostics")) GUIUtility.systemCopyBuffer = DiagnosticText();
            } else GUILayout.Label((preview?.Warnings.Count > 0 ? "IVA remains editable — " + preview.Warnings.Count
                + " notice(s). Enable Debug for details. " : "") + message.Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries).FirstOrDefault());
            DrawResize();
            GUI.DragWindow(new Rect(0, 0, window.width, 20));
        }
        void DrawTransparency()
        {
            if (!showExterior) return;
            GUILayout.Label("Transparency", GUILayout.Width(90));
            float next = GUILayout.HorizontalSlider(exteriorTransparency, 0f, 100f, GUILayout.Width(90));
            GUILayout.Label(Mathf.RoundToInt(next) + "%", GUILayout.Width(35));
            if (next != exteriorTransparency) { exteriorTransparency = next; preview?.ExteriorTransparency(next); }
        }
        /// <summary>
        /// Returns the parsed value only when positive and finite (NaN fails the &gt; 0 test);
        /// otherwise the old value is kept while the text stays as typed, so "0" or "-1" leaves the
        /// snap unchanged.
        /// </summary>
        float SnapField(string key, float value)
        {
            if (!fields.ContainsKey(key)) fields[key] = value.ToString(CultureInfo.InvariantCulture);
            fields[key] = GUILayout.TextField(fields[key], GUILayout.Width(window.width < 980 ? 40 : 45));
            if (!float.TryParse(fields[key], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                || !(parsed > 0) || float.IsInfinity(parsed)) return value;
            return parsed;
        }
        bool PointerActive { get { return resizing || splitDrag != 0 || dragAxis >= 0; } }
        /// <summary>
        /// Input.mousePosition has y up from the bottom; this flips it to GUI-style y down from the
        /// top.
        /// </summary>
        static Vector2 ScreenMouse {
            get { return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); }
        }
        /// <summary>
        /// Takes the hot control so this window gets the mouse until release, records the start
        /// point and locks editor input.
        /// </summary>
        void CapturePointer()
        {
            GUIUtility.hotControl = pointerControl; pointerStart = ScreenMouse;
            InputLockManager.SetControlLock(ControlTypes.EDITOR_LOCK, "UniversalIVAEditor");
        }
        void Splitter(bool left, float height)
        {
            Rect rect = GUILayoutUtility.GetRect(5f, height, GUILayout.Width(5f));
            GUI.Box(rect, "");
            Event e = Event.current;
            if (!PointerActive && e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition)) {
                // 1 is the left splitter (sidebar), 2 the right (inspector); the start width is
                // kept for cancel and for measuring movement.
                splitDrag = left ? 1 : 2; pointerStartPanel = left ? sidebarWidth : inspectorWidth;
                CapturePointer(); e.Use();
            }
        }
        void DrawResize()
        {
            Rect rect = new Rect(window.width - 22, window.height - 22, 20, 20);
            GUI.Box(rect, "◢"); Event e = Event.current;
            if (!PointerActive && e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition)) {
                resizing = true; pointerStartWindow = window; CapturePointer(); e.Use();
            }
        }
        /// <summary>
        /// Releasing the left button ends the action and keeps the result. Sizes come from the
        /// start value plus total mouse movement, not per-frame steps.
        /// </summary>
        void UpdatePointer()
        {
            if (!PointerActive) return; if (!Input.GetMouseButton(0)) { EndPointer(false); return; }
            Vector2 delta = ScreenMouse - pointerStart;
            if (resizing) {
                float maxWidth = Screen.width - pointerStartWindow.x - 10, maxHeight = Screen.height - pointerStartWindow.y - 10;
                // Size stays between a minimum of 850×560, or the available space if less, and the
                // space to the screen's right and bottom edges less 10; at x = 30 on a 1920-pixel
                // screen, width can reach 1880.
                window.width = Mathf.Clamp(pointerStartWindow.width + delta.x, Mathf.Min(850, maxWidth), maxWidth);
                window.height = Mathf.Clamp(pointerStartWindow.height + delta.y, Mathf.Min(560, maxHeight), maxHeight);
            } else if (splitDrag != 0) {
                // The inspector splitter is on the inspector's left edge, so rightward movement
                // shrinks it. A gizmo update that throws, caught below, cancels the drag and
                // reverts the node.
                if (splitDrag == 1) sidebarWidth = Mathf.Clamp(pointerStartPanel + delta.x, 170, window.width * .32f);
                else inspectorWidth = Mathf.Clamp(pointerStartPanel - delta.x, 210, window.width * .35f);
            } else try { UpdateGizmoDrag(); } catch (Exception e) { EndPointer(true); message = "Gizmo edit cancelled: " + e.Message; Log.Error(message, e); }
        }
        /// <summary>
        /// With cancel, resize and splitter changes return to their start values. A gizmo drag that
        /// is cancelled or never moved undoes its start checkpoint and rebuilds the saved redo
        /// entries, pushing from last to first so the top entry returns to the top. Afterwards the
        /// preview is rebuilt and cached text cleared.
        /// </summary>
        void EndPointer(bool cancel)
        {
            if (cancel) {
                if (resizing) window = pointerStartWindow;
                if (splitDrag == 1) sidebarWidth = pointerStartPanel;
                if (splitDrag == 2) inspectorWidth = pointerStartPanel;
            }
            if (dragAxis >= 0 && session != null) {
                if (cancel || !dragChanged) {
                    session.Undo(); session.RedoStack.Clear();
                    if (dragRedoBefore != null)
                        for (int i = dragRedoBefore.Length - 1; i >= 0; i--) session.RedoStack.Push(dragRedoBefore[i]);
                }
                dirtyPreview = true; metadataEditControl = null; fields.Clear();
            }
            dragAxis = -1; dragRedoBefore = null; resizing = false; splitDrag = 0;
            if (GUIUtility.hotControl == pointerControl) GUIUtility.hotControl = 0;
        }
    }
}
