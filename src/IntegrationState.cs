/*
 * Keeps a table of status rows for each part, in a component that is added on the first report,
 * plus a static map of the latest tables for at most eight part names. Report drops a row
 * identical to the stored one, caps each part at 2048 rows and logs every change. Owns tells
 * callers whether a part's runtime layout is active.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UniversalIVAEditor
{
    public sealed class IntegrationState : MonoBehaviour
    {
        public IEnumerable<string> Rows { get { return rows.Values; } }
        private readonly Dictionary<string, string> rows = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by partInfo.name, so parts that share a name share one entry, which points to the
        /// table of the part that reported most recently.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> last = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Names in first-report order; a ninth distinct name evicts the oldest one.
        /// </summary>
        private static readonly Queue<string> order = new Queue<string>();

        public static IEnumerable<string> Last(string partName)
        {
            return last.TryGetValue(partName, out Dictionary<string, string> values) ? values.Values : Enumerable.Empty<string>();
        }

        public static void Report(Part part, string key, string status, string detail)
        {
            if (part == null || part.partInfo == null) return;
            IntegrationState state = part.GetComponent<IntegrationState>() ?? part.gameObject.AddComponent<IntegrationState>();
            string row = key + " | " + status + " | " + detail;
            // An unchanged row is neither logged nor recorded again.
            if (state.rows.TryGetValue(key, out string old) && old == row) return;
            // When a new key would go past 2048 rows, one existing row is removed first.
            if (state.rows.Count >= 2048 && !state.rows.ContainsKey(key)) state.rows.Remove(state.rows.Keys.First());
            state.rows[key] = row;
            Log.Info("Integration part=" + part.partInfo.name + " IVA=" + (part.internalModel?.internalName ?? part.GetComponent<RuntimeState>()?.Snapshot?.GetNode("UIVA_LAYOUT")?.GetValue("internal")) + " " + row);
            if (!last.ContainsKey(part.partInfo.name))
            {
                order.Enqueue(part.partInfo.name);
                if (order.Count > 8) last.Remove(order.Dequeue());
            }
            last[part.partInfo.name] = state.rows;
        }

        public static bool Owns(Part part)
        {
            // True only when the part has a RuntimeState with a snapshot whose Failed flag is not
            // set.
            return part != null && part.GetComponent<RuntimeState>()?.Snapshot != null && part.GetComponent<RuntimeState>()?.Failed != true;
        }
    }
}
