/*
 * Keeps preset metadata in step with the session and handles export, import and reload of preset
 * files from the User Presets panel. Author and description are cached as editable strings and
 * reloaded by SyncPresetInfo only when session.Data becomes a different object; typed changes go
 * straight into session.Data, with one checkpoint per run of edits in the same field. Export and
 * Apply both call CommitPresetInfo before writing.
 */
using System;
using System.IO;
using UnityEngine;

namespace UniversalIVAEditor
{
    sealed partial class EditorWindow
    {
        /// <summary>
        /// Compared by reference, so the cached strings reload only when the session or its Data
        /// node is swapped; the description is stored encoded and decoded for display.
        /// </summary>
        void SyncPresetInfo()
        {
            if (presetInfoData == session?.Data) return;
            presetInfoData = session?.Data;
            metadataEditControl = null;
            presetAuthor = presetInfoData?.GetValue("author") ?? "";
            presetDescription = PresetInfo.DecodeDescription(presetInfoData?.GetValue("description") ?? "");
        }
        string MetadataField(string key, string value, bool multiline)
        {
            string control = "UIVA:preset:" + key; GUI.SetNextControlName(control);
            string result = multiline
                ? GUILayout.TextArea(value, GUILayout.Height(window.height < 650 ? 20 : 42))
                : GUILayout.TextField(value);
            // The first change in a field checkpoints and later keystrokes in that field do not,
            // until another field is edited or metadataEditControl is reset by Changed, a session
            // switch or SyncPresetInfo.
            if (result != value && session != null) {
                if (metadataEditControl != control) { session.Checkpoint(); metadataEditControl = control; }
                session.Data.SetValue(key, key == "description" ? PresetInfo.EncodeDescription(result) : result, true);
            }
            return result;
        }
        void CommitPresetInfo()
        {
            SyncPresetInfo();
            // The merged data replaces session data only when its signature differs, so an
            // unchanged preset is left as is; presetInfoData then follows Data so SyncPresetInfo
            // does not reload.
            ConfigNode value = PresetInfo.WithMetadata(session.Data, filename, presetAuthor, presetDescription);
            value = MASBootstrap.ForSave(value, catalog, partTarget.part);
            if (Configuration.Signature(value) != Configuration.Signature(session.Data))
                session.Replace(value);
            presetInfoData = session.Data;
        }
        void ClearCameraSelection()
        {
            selectedKey = "whole"; selectedItem = null; selected = FindSelected(); fields.Clear();
        }
        /// <summary>
        /// Switching between placement and Props cancels any pointer action, resets page and
        /// search, and drops a camera or EVA selection that only those panels edit.
        /// </summary>
        void SetEditorMode(bool props)
        {
            EndPointer(true);
            propsMode = props; connections = false; evaPanel = false; page = 0; search = "";
            if (selected?.name == "CAMERA" || EVAConfiguration.Point(selected)) ClearCameraSelection();
        }

        void ReloadPresets()
        {
            EndPointer(true);
            // Thumbnails are disposed because the catalog they came from is replaced.
            thumbnails.Dispose(); PresetStore.Invalidate(); catalog = Catalog.Read();
            RevivaIntegration.Refresh();
            dirtyPreview = true; message = "Presets reloaded.";
        }
        void ImportSelected()
        {
            // The path check, parsing, snapshotting against a freshly read catalog and Preflight
            // all run before any state changes, so any of them throwing leaves the current session
            // and catalog as they were.
            if (!File.Exists(importPath) || !importPath.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("Select a preset cfg in User Presets first");
            ConfigNode imported = ConfigNode.Load(importPath);
            if (imported == null) throw new FormatException("Cannot parse selected preset");
            Catalog imports = Catalog.Read();
            ConfigNode draft = PresetFile.Snapshot(imported, imports, partTarget.part.partInfo.name, partTarget.part.CrewCapacity);
            LayoutEngine.Preflight(draft, imports);
            EndPointer(true);
            catalog = imports;
            // A session created by import is marked unsaved, unlike one opened in Begin.
            if (session == null) { session = new EditSession(draft); session.MarkUnsaved(); }
            else session.Replace(draft);
            selectedKey = "whole"; selectedItem = null; selected = null; fields.Clear();
            connections = false; propsMode = false; page = 0; search = "";
            presetInfoData = null; SyncPresetInfo();
            Changed(false);
            // Validation runs after the preset is open; a FormatException only adds a note, so an
            // incomplete preset can still be edited.
            message = "Opened " + Path.GetFileName(importPath) + " for " + partTarget.part.partInfo.name + ". Apply for Part to activate."; try { imports.Validate(draft, partTarget.part.partInfo.name, partTarget.part.CrewCapacity, true); }
            catch (FormatException e) { message += " Needs editing before Apply: " + e.Message; }
        }
        void Export()
        {
            if (session == null) throw new FormatException("Choose an IVA first");
            CommitPresetInfo();
            catalog.Validate(session.Data, partTarget.part.partInfo.name, partTarget.part.CrewCapacity, false);
            // A copy with forked ids is written, leaving the live session's ids as they are; the
            // catalog is then re-read so the new file appears.
            EditSession export = new EditSession(session.Data);
            export.ForkIds();
            Catalog.Export(export.Data, filename);
            catalog = Catalog.Read(); session.MarkSaved();
            message = "Preset saved: " + Catalog.NormalizeFilename(filename);
        }
        void DrawUserPresets()
        {
            SyncPresetInfo();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", GUILayout.Width(65));
            GUI.SetNextControlName("UIVA:preset:name");
            filename = GUILayout.TextField(filename, GUILayout.Width(180));
            GUI.enabled = session != null;
            if (GUILayout.Button("Export", GUILayout.Width(75))) Run(Export);
            GUI.enabled = true;
            if (GUILayout.Button("Import selected", GUILayout.Width(120))) Run(ImportSelected);
            if (GUILayout.Button(new GUIContent("Reload Presets", "Reload Presets"), GUILayout.Width(120)))
                Run(ReloadPresets);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Author", GUILayout.Width(65));
            presetAuthor = MetadataField("author", presetAuthor, false);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Description", GUILayout.Width(65));
            presetDescription = MetadataField("description", presetDescription, true);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("UIVA:preset:folder");
            fileFolder = GUILayout.TextField(fileFolder);
            // Keeps the current folder when it has no parent.
            if (GUILayout.Button("Parent", GUILayout.Width(65))) Run(() => {
                fileFolder = Directory.GetParent(fileFolder)?.FullName ?? fileFolder; });
            GUILayout.EndHorizontal();
            fileScroll = GUILayout.BeginScrollView(fileScroll,
                GUILayout.Height(CameraPlacement.FileListHeight(window.height, Log.DebugEnabled)));
            // Folders come before .cfg files; choosing a file only records importPath and suggests
            // its name, and nothing is loaded until Import selected.
            if (Directory.Exists(fileFolder)) {
                foreach (string folder in Directory.GetDirectories(fileFolder))
                    if (GUILayout.Button("[+] " + Path.GetFileName(folder))) fileFolder = folder;
                foreach (string file in Directory.GetFiles(fileFolder, "*.cfg"))
                    if (GUILayout.Button(Path.GetFileName(file))) {
                        importPath = file; filename = Path.GetFileName(file);
                        message = "Selected " + file;
                    }
            }
            GUILayout.EndScrollView();
        }
    }
}
