/*
 * Hooks FreeIVA's hatch type, located by reflection, so that modules carrying a matching binding
 * keep their airlock pointed at an external anchor. Install patches OnAwake with a prefix and a
 * postfix and SetDesiredOpen with a prefix. Each hook ignores modules without an owned binding and
 * otherwise calls Restore, which rewrites the hatch's private airlock fields through the cached
 * reflection handles.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UniversalIVAEditor;

/// <summary>
/// FreeIVA-owned lifecycle adapter. It keeps its private airlock reference tied
/// to the runtime external anchor across Awake and official Open/Close cycles.
/// </summary>
public sealed class EVAEntryBinding : MonoBehaviour {
	private static FieldInfo airlock, airlockName, attachNode;
	private static PropertyInfo canEVA;
	private static bool installed;
	public static bool Available => installed;

	public RuntimeEVA State;
	public ConfigNode ExitConfig;
	public InternalModule Native;
	public Transform External;
	public bool Awakened;
	public bool Boarding;

	public static void Install(Harmony harmony) {
		// Repeated calls do nothing once the hooks are in place; if FreeIVA is absent it returns
		// quietly, and if its members differ it logs the error and stays uninstalled.
		if (installed) {
			return;
		}
		var type = AssemblyLoader.loadedAssemblies
			.Select(a => a.assembly.GetType("FreeIva.FreeIvaHatch"))
			.FirstOrDefault(t => t != null);
		if (type == null) {
			return;
		}
		try {
			airlock = AccessTools.Field(type, "airlockTransform");
			airlockName = AccessTools.Field(type, "airlockName");
			attachNode = AccessTools.Field(type, "attachNodeId");
			canEVA = AccessTools.Property(type, "CanEVA");
			var onAwake = AccessTools.Method(type, "OnAwake");
			var open = AccessTools.Method(type, "SetDesiredOpen");
			if (airlock == null || airlock.FieldType != typeof(Transform)
				|| airlockName == null || attachNode == null
				|| canEVA?.SetMethod == null || onAwake == null || open == null) {
				throw new NotSupportedException("FreeIVA entry binding API changed");
			}
			harmony.Patch(onAwake,
				prefix: new HarmonyMethod(typeof(EVAEntryBinding), nameof(BeforeAwake)),
				postfix: new HarmonyMethod(typeof(EVAEntryBinding), nameof(AfterAwake)));
			harmony.Patch(open,
				prefix: new HarmonyMethod(typeof(EVAEntryBinding), nameof(BeforeOpen)));
			installed = true;
			Log.Info("FreeIVA owned-entry lifecycle hooks installed: "
				+ type.Assembly.GetName().Version);
		} catch (Exception x) {
			Log.Error("FreeIVA entry lifecycle adapter unavailable; using seated EVA entry fallback", x);
		}
	}

	private static EVAEntryBinding Owned(InternalModule module) {
		var owner = module.GetComponent<EVAEntryBinding>();
		// A binding counts only when its Native is this same module.
		return owner != null && owner.Native == module ? owner : null;
	}

	private static bool BeforeAwake(InternalModule __instance) {
		var owner = Owned(__instance);
		if (owner == null) {
			return true;
		}
		owner.Restore();
		// After the first awake, returning false makes Harmony skip the original OnAwake on later
		// calls.
		return !owner.Awakened;
	}

	private static void AfterAwake(InternalModule __instance) {
		var owner = Owned(__instance);
		if (owner == null) {
			return;
		}
		owner.Awakened = true;
		owner.Restore();
	}

	private static void BeforeOpen(InternalModule __instance) {
		var owner = Owned(__instance);
		if (owner == null) {
			return;
		}
		// Errors are logged rather than thrown, so the original open call still runs.
		try {
			owner.Restore();
		} catch (Exception x) {
			Log.Error("Owned EVA entry reconnection failed", x);
		}
	}

	public void Restore() {
		if (!installed || Native == null || State == null) {
			return;
		}
		if (External == null) {
			// The external anchor is created lazily and stays cached on the binding.
			External = State.EnsureExit(ExitConfig, Boarding);
		}
		if (External == null) {
			return;
		}
		External.gameObject.SetActive(true);
		// The attach node ID is cleared and the airlock name and transform are set to the anchor;
		// the trace is written only when the transform actually changed.
		attachNode.SetValue(Native, string.Empty);
		airlockName.SetValue(Native, External.name);
		if (airlock.GetValue(Native) as Transform != External) {
			airlock.SetValue(Native, External);
			State.TraceBinding(ExitConfig.GetValue("id"), "Airlock reference restored");
		}
		canEVA.SetValue(Native, true, null);
	}
}
