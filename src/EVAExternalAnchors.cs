using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UniversalIVAEditor;

/// <summary>
/// Keyed cache of runtime-owned anchors; entries that are no longer alive
/// are recreated on demand.
/// </summary>
public sealed class EVAExternalAnchors<T> where T : class {
	private readonly Func<T, bool> alive;
	private readonly Dictionary<string, T> entries = new Dictionary<string, T>(StringComparer.Ordinal);

	public EVAExternalAnchors(Func<T, bool> isAlive) {
		alive = isAlive;
	}

	/// <summary>Returns the anchor for a key, creating it when missing or no longer alive.</summary>
	public T Resolve(string key, Func<T> create) {
		T value;
		// create is called only when the key is missing or its anchor is no longer alive. The dead
		// entry is overwritten.
		if (!entries.TryGetValue(key, out value) || !alive(value)) {
			entries[key] = value = create();
		}
		return value;
	}

	/// <summary>Drops and retires anchors whose keys are not retained.</summary>
	public void ReleaseUnused(ISet<string> retained, Action<T> retire) {
		// ToArray snapshots the keys because entries is modified inside the loop. Dead anchors are
		// dropped without calling retire.
		foreach (var key in entries.Keys.Where(k => !retained.Contains(k)).ToArray()) {
			var value = entries[key];
			entries.Remove(key);
			if (alive(value)) {
				retire(value);
			}
		}
	}
}
