/*
 * Holds the working copy of a preset snapshot with undo and redo stacks of full copies. It tracks
 * unsaved changes by comparing the Configuration.Signature of Data against the value captured at
 * the last save. Callers call Checkpoint before mutating Data in place, or Replace to swap it
 * whole; either one clears redo. Static helpers build new snapshots and write vectors and
 * rotations as invariant-culture text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UniversalIVAEditor;

/// <summary>Copy-on-write editor state with an undo/redo history.</summary>
public sealed class EditSession {
	public ConfigNode Data { get; private set; }
	private string savedSignature;
	public bool IsDirty => savedSignature != Configuration.Signature(Data);

	public void MarkSaved() => savedSignature = Configuration.Signature(Data);

	/// <summary>Forces dirty state after an external mutation of Data.</summary>
	public void MarkUnsaved() => savedSignature = null;

	public readonly Stack<ConfigNode> UndoStack = new Stack<ConfigNode>();
	public readonly Stack<ConfigNode> RedoStack = new Stack<ConfigNode>();

	public EditSession(ConfigNode data) {
		// Copying keeps the caller's node from aliasing the session's data.
		Data = Configuration.Copy(data);
		MarkSaved();
	}

	public void Checkpoint() {
		UndoStack.Push(Configuration.Copy(Data));
		RedoStack.Clear();
	}

	public void Replace(ConfigNode data) {
		Checkpoint();
		Data = Configuration.Copy(data);
	}

	public void Undo() {
		if (UndoStack.Count == 0) {
			return;
		}
		RedoStack.Push(Configuration.Copy(Data));
		// The popped node becomes Data directly; Checkpoint, Undo and Redo push only copies, so
		// none of them leaves Data shared with a stack entry.
		Data = UndoStack.Pop();
	}

	public void Redo() {
		if (RedoStack.Count == 0) {
			return;
		}
		UndoStack.Push(Configuration.Copy(Data));
		Data = RedoStack.Pop();
	}

	public ConfigNode Layout => Data.GetNode("UIVA_LAYOUT");

	/// <summary>
	/// The preset and layout IDs share one GUID, and the snapshot's layout value points at the
	/// layout's ID.
	/// </summary>
	public static ConfigNode New(string part, ConfigNode source) {
		var id = Guid.NewGuid().ToString("N");
		var snapshot = new ConfigNode("UIVA_SNAPSHOT");
		snapshot.AddValue("version", 2);
		snapshot.AddValue("id", "user.preset." + id);
		snapshot.AddValue("part", part);
		snapshot.AddValue("title", "Custom IVA");
		var layout = new ConfigNode("UIVA_LAYOUT");
		layout.AddValue("version", 2);
		layout.AddValue("id", "user.layout." + id);
		layout.AddValue("internal", source.GetValue("name"));
		layout.AddValue("sourceSignature", Configuration.Signature(source));
		layout.AddValue(
			"freeIvaBaselineSignature",
			Configuration.Signature(FreeIvaCompatibility.Baseline(source)));
		FreeIvaCompatibility.Capture(layout, source);
		snapshot.AddNode(layout);
		snapshot.AddValue("layout", layout.GetValue("id"));
		snapshot.AddNode("TRANSFORM");
		return snapshot;
	}

	public ConfigNode ExistingProp(int index, ConfigNode source) {
		var edit = Layout.GetNodes("PROP_EDIT").FirstOrDefault(
			n => !FreeIvaCompatibility.Missing(n) && n.GetValue("index") == index.ToString());
		if (edit != null) {
			return edit;
		}
		// When no live PROP_EDIT has this index, a new one is built but not added to the layout;
		// the caller attaches it.
		var original = source.GetNodes("PROP")[index];
		edit = new ConfigNode("PROP_EDIT");
		edit.AddValue("name", original.GetValue("name"));
		edit.AddValue("index", index);
		FreeIvaCompatibility.StampEdit(edit, source, index);
		return edit;
	}

	public ConfigNode AddProp(string name) {
		var add = Layout.AddNode("PROP_ADD");
		add.AddValue("id", Guid.NewGuid().ToString("N"));
		add.AddValue("name", name);
		add.AddValue("position", "0,0,0");
		add.AddValue("rotation", "0,0,0,1");
		add.AddValue("scale", "1,1,1");
		return add;
	}

	/// <summary>Turns a copy into a standalone preset, preventing shared identifiers.</summary>
	public void ForkIds() {
		// One new GUID g replaces both IDs with user.preset.g and user.layout.g, and the layout
		// reference is rewritten to match; no checkpoint is taken.
		var id = Guid.NewGuid().ToString("N");
		Data.SetValue("id", "user.preset." + id, true);
		Layout.SetValue("id", "user.layout." + id, true);
		Data.SetValue("layout", Layout.GetValue("id"), true);
	}

	public static void SetVector(ConfigNode n, string key, UnityEngine.Vector3 v) {
		// The R format round-trips floats and invariant culture keeps the decimal point, so (1.5,
		// 0, -2) is written as 1.5,0,-2.
		n.SetValue(key, string.Join(",", new[] { v.x, v.y, v.z }.Select(x => x.ToString("R", CultureInfo.InvariantCulture))), true);
	}

	public static void SetRotation(ConfigNode n, UnityEngine.Quaternion q) {
		n.SetValue("rotation", string.Join(",", new[] { q.x, q.y, q.z, q.w }.Select(x => x.ToString("R", CultureInfo.InvariantCulture))), true);
	}
}
