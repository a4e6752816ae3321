using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UniversalIVAEditor;

/// <summary>
/// Flight-time EVA entrances and ladders of one part: external entry anchors,
/// ladder areas and inside entry points, rebuilt from the active preset.
/// </summary>
public sealed class RuntimeEVA : MonoBehaviour {
	private readonly EVAExternalAnchors<Transform> exits = new EVAExternalAnchors<Transform>(t => t != null);
	private readonly List<GameObject> made = new List<GameObject>();
	private readonly List<EVAEntryBinding> bindings = new List<EVAEntryBinding>();
	private Part owner;
	private Transform frame, originalAirlock;
	private bool retiring;

	private static RuntimeEVA Current(Part part) => part.GetComponents<RuntimeEVA>().FirstOrDefault(s => !s.retiring);

	public static void Apply(Part part, InternalModel model, Transform view, ConfigNode snapshot) {
		Reset(part);
		var eva = snapshot.GetNode("EVA");
		if (eva == null) {
			return;
		}
		var state = part.gameObject.AddComponent<RuntimeEVA>();
		state.owner = part;
		state.originalAirlock = part.airlock;
		// EXIT and LADDER points are in the part model frame, HATCH points in the layout group.
		state.frame = part.transform.Find("model") ?? part.transform;
		foreach (var port in eva.GetNodes("PORT")) {
			var exit = port.GetNode("EXIT");
			var boarding = port.GetValue("boarding") != "false";
			state.EnsureExit(exit, boarding);
			var hatch = state.Place("UIVA_Hatch_" + port.GetNode("HATCH").GetValue("id"), view, port.GetNode("HATCH"));
			if (EVAEntryBinding.Available) {
				state.Bind(hatch, model, exit, boarding);
			}
		}
		foreach (var ladder in eva.GetNodes("LADDER")) {
			var area = state.Place("UIVA_Ladder_" + ladder.GetValue("id"), state.frame, ladder);
			area.tag = "Ladder";
			var box = area.AddComponent<BoxCollider>();
			box.size = EVAConfiguration.Size(ladder);
			box.isTrigger = true;
		}
	}

	public static void Reset(Part part) {
		var state = Current(part);
		if (state == null) {
			return;
		}
		state.retiring = true;
		state.Clear();
		state.exits.ReleaseUnused(new HashSet<string>(), t => Destroy(t.gameObject));
		part.airlock = state.originalAirlock;
		Destroy(state);
	}

	public static void Initialized(InternalModel model) {
		var state = model.part == null ? null : Current(model.part);
		if (state == null) {
			return;
		}
		foreach (var binding in state.bindings.Where(b => b != null)) {
			binding.Restore();
		}
	}

	/// <summary>
	/// Returns the external anchor of an EXIT, creating it when missing, and makes it the
	/// part's airlock.
	/// </summary>
	public Transform EnsureExit(ConfigNode exit, bool boarding) {
		if (exit == null || retiring) {
			return null;
		}
		var anchor = exits.Resolve(exit.GetValue("id"), () => {
			var t = new GameObject("UIVA_Airlock_" + exit.GetValue("id")).transform;
			t.SetParent(frame, false);
			t.localPosition = Configuration.Vector(exit, "position", Vector3.zero);
			t.localRotation = EVAConfiguration.AirlockRotation(Configuration.Rotation(exit, "rotation"));
			if (boarding) {
				t.gameObject.tag = "Airlock";
				t.gameObject.AddComponent<BoxCollider>().isTrigger = true;
			}
			return t;
		});
		owner.airlock = anchor;
		return anchor;
	}

	public void TraceBinding(string id, string message) {
		Log.Trace("EVA entry " + id + ": " + message);
	}

	private GameObject Place(string name, Transform parent, ConfigNode point) {
		var go = new GameObject(name);
		go.transform.SetParent(parent, false);
		go.transform.localPosition = Configuration.Vector(point, "position", Vector3.zero);
		go.transform.localRotation = Configuration.Rotation(point, "rotation");
		made.Add(go);
		return go;
	}

	/// <summary>
	/// The hatch module is created while its object is inactive, so the binding sits beside it
	/// before the module's OnAwake runs on activation.
	/// </summary>
	private void Bind(GameObject hatch, InternalModel model, ConfigNode exit, bool boarding) {
		hatch.SetActive(false);
		var prop = hatch.AddComponent<InternalProp>();
		prop.internalModel = model;
		var module = new ConfigNode("MODULE");
		module.AddValue("name", "FreeIvaHatch");
		var binding = hatch.AddComponent<EVAEntryBinding>();
		binding.State = this;
		binding.ExitConfig = exit;
		binding.Boarding = boarding;
		binding.Native = prop.AddModule(module);
		bindings.Add(binding);
		hatch.SetActive(true);
	}

	private void Clear() {
		foreach (var go in made) {
			Destroy(go);
		}
		made.Clear();
		bindings.Clear();
	}
}
