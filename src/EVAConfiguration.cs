/*
 * Reads, builds and checks a snapshot's EVA block: PORT nodes, each with one HATCH and one EXIT
 * point, plus LADDER nodes. Nodes and Port read only the first EVA node, NewPort makes a port with
 * fresh IDs, and Validate throws FormatException at the first broken rule. The other helpers
 * supply labels, titles and entrance rotation math.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UniversalIVAEditor;

/// <summary>Editor-owned EVA entrances and ladders.</summary>
public static class EVAConfiguration {
	public static bool Point(ConfigNode n) => n != null
		&& (n.name == "HATCH" || n.name == "EXIT" || n.name == "LADDER");

	/// <summary>
	/// A PORT contributes its HATCH and EXIT children, a LADDER contributes itself, and anything
	/// else contributes nothing; a null snapshot or a missing EVA node gives an empty sequence.
	/// </summary>
	public static IEnumerable<ConfigNode> Nodes(ConfigNode snapshot) => snapshot
		?.GetNode("EVA")?.nodes.Cast<ConfigNode>()
		.SelectMany(n => n.name == "PORT"
			? n.nodes.Cast<ConfigNode>().Where(c => c.name == "HATCH" || c.name == "EXIT")
			: n.name == "LADDER" ? new[] { n } : Enumerable.Empty<ConfigNode>())
		?? Enumerable.Empty<ConfigNode>();

	public static ConfigNode Port(ConfigNode snapshot, ConfigNode point) {
		var eva = snapshot.GetNode("EVA");
		// The result is null when there is no EVA node or no PORT holds the given point as a
		// child.
		return eva == null
			? null
			: eva.GetNodes("PORT").FirstOrDefault(n => n.nodes.Cast<ConfigNode>().Contains(point));
	}

	public static ConfigNode NewPort(Vector3 inside, Vector3 outside) {
		var port = new ConfigNode("PORT");
		port.AddValue("id", Guid.NewGuid().ToString("N"));
		port.AddValue("title", "Entrance");
		port.AddValue("boarding", "true");
		foreach (var kind in new[] { "HATCH", "EXIT" }) {
			var point = port.AddNode(kind);
			point.AddValue("id", Guid.NewGuid().ToString("N"));
			EditSession.SetVector(point, "position", kind == "HATCH" ? inside : outside);
			EditSession.SetRotation(point, Quaternion.identity);
		}
		return port;
	}

	public static void Validate(ConfigNode snapshot) {
		// A second EVA block is rejected, since the readers only see the first one.
		if (snapshot.GetNodes("EVA").Length > 1) {
			throw new FormatException("Duplicate EVA block");
		}
		var eva = snapshot.GetNode("EVA");
		if (eva == null) {
			return;
		}
		var ids = new HashSet<string>(StringComparer.Ordinal);
		foreach (var port in eva.GetNodes("PORT")) {
			Id(port, ids);
			Flag(port, "boarding");
			foreach (var kind in new[] { "HATCH", "EXIT" }) {
				var points = port.GetNodes(kind);
				if (points.Length != 1) {
					throw new FormatException("Each EVA port requires one " + kind);
				}
				Id(points[0], ids);
				Configuration.ValidateTransform(points[0]);
				// A hatch or exit whose scale is anything other than one is rejected.
				if (Configuration.Vector(points[0], "scale", Vector3.one) != Vector3.one) {
					throw new FormatException("EVA Hatch and Exit support position and rotation only");
				}
			}
		}
		foreach (var ladder in eva.GetNodes("LADDER")) {
			Id(ladder, ids);
			Configuration.ValidateTransform(ladder);
			Size(ladder);
		}
	}

	private static void Id(ConfigNode n, HashSet<string> ids) {
		var id = Configuration.Required(n, "id");
		// IDs allow up to 80 letters, digits, underscores or hyphens and must be unique across all
		// ports, points and ladders of the snapshot; a GUID in N form passes.
		if (id.Length > 80 || id.Any(
			c => !char.IsLetterOrDigit(c) && c != '_' && c != '-')
			|| !ids.Add(id)) {
			throw new FormatException("Invalid or duplicate EVA ID: " + id);
		}
	}

	private static void Flag(ConfigNode n, string key) {
		if (n.HasValue(key) && n.GetValue(key) != "true" && n.GetValue(key) != "false") {
			throw new FormatException("Invalid EVA " + key + " flag");
		}
	}

	public static Vector3 Size(ConfigNode ladder) {
		// The default passed for a missing scale is 0.4 by 1 by 0.3; each axis must lie in (0,
		// 20], so 0.4,25,0.3 throws.
		var scale = Configuration.Vector(ladder, "scale", new Vector3(0.4f, 1, 0.3f));
		if (scale.x <= 0 || scale.y <= 0 || scale.z <= 0
			|| scale.x > 20 || scale.y > 20 || scale.z > 20) {
			throw new FormatException("Ladder dimensions must be greater than zero and at most 20 m");
		}
		return scale;
	}

	public static string EntranceTitle(ConfigNode n) {
		return string.IsNullOrEmpty(n.GetValue("title")) || n.GetValue("title") == "EVA exit"
			? "Entrance"
			: n.GetValue("title");
	}


	public static string PointLabel(ConfigNode n) => n.name == "HATCH"
		? "Internal Entry"
		: n.name == "EXIT" ? "External Entry" : "Ladder";


	public static UnityEngine.Vector3 OutwardAxis(string kind) => kind == "HATCH"
		? UnityEngine.Vector3.back
		: UnityEngine.Vector3.forward;

	public static UnityEngine.Quaternion AirlockRotation(UnityEngine.Quaternion outward)
		=> outward * new UnityEngine.Quaternion(0, 1, 0, 0);

	public static UnityEngine.Vector3 SpawnOffset(UnityEngine.Quaternion outward)
		=> outward * UnityEngine.Vector3.forward * 0.18f;

}
