/*
 * Pairs each prop name in a source list with a loaded object, matching repeated names by order of
 * appearance. Identity decides which name a loaded candidate stands for, and Resolve groups source
 * entries and candidates by that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UniversalIVAEditor
{
    public static class PropMapping
    {
        public sealed class Candidate
        {
            public string FieldName;
            public string ObjectName;
            public string Path;
        }
        public sealed class Result
        {
            public readonly Dictionary<int, int> Matches = new Dictionary<int, int>();
            public readonly List<string> Warnings = new List<string>();
        }
        public static string Identity(Candidate candidate, ISet<string> names)
        {
            string objectName = candidate.ObjectName ?? "";
            // A trailing (Clone), seven characters, is removed, so Switch (Clone) is compared as
            // Switch.
            if (objectName.EndsWith("(Clone)", StringComparison.Ordinal)) objectName = objectName.Substring(0, objectName.Length - 7).TrimEnd();
            bool field = names.Contains(candidate.FieldName ?? ""), obj = names.Contains(objectName);
            // Field and object names that are both known but differ make the candidate ambiguous,
            // so it matches nothing.
            if (field && obj && candidate.FieldName != objectName) return null;
            return obj ? objectName : field ? candidate.FieldName : null;
        }
        public static Result Resolve(string[] source, Candidate[] candidates)
        {
            Result result = new Result();
            HashSet<string> names = new HashSet<string>(source, StringComparer.Ordinal);
            string[] identities = candidates.Select(c => Identity(c, names)).ToArray();
            foreach (string name in source.Distinct())
            {
                int[] indices = Enumerable.Range(0, source.Length).Where(i => source[i] == name).ToArray();
                int[] objects = Enumerable.Range(0, candidates.Length).Where(i => identities[i] == name).ToArray();
                // Counts must agree and paths be distinct, else the name stays unmapped; otherwise
                // pairing is by order: source A,B,A with candidate identities A,A,B maps source
                // index 0 to candidate 0, 2 to 1 and 1 to 2.
                if (indices.Length != objects.Length || objects.Select(i => candidates[i].Path).Distinct().Count() != objects.Length)
                {
                    result.Warnings.Add(name + ": source=" + indices.Length + ", loaded=" + objects.Length + "; original geometry retained, individual editing unavailable");
                    continue;
                }
                for (int i = 0; i < indices.Length; i++) result.Matches.Add(indices[i], objects[i]);
            }
            return result;
        }
    }
}
