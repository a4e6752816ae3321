// Host commands for the add-on stand-ins' own actions.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

static partial class Program
{
    static partial void AddOnCommands()
    {
        AddOnCommands_RpmReviva();
        Commands["hatch"] = a =>
        {
            Part part = FlightPart;
            var hatches = new[] { part.internalModel?.transform, part.transform }.Where(t => t != null)
                .SelectMany(t => t.GetComponentsInChildren<InternalModule>(true)).Where(m => m.GetType().FullName == "FreeIva.FreeIvaHatch").Distinct().ToList();
            if (hatches.Count == 0) { Console.WriteLine("no FreeIVA hatch in " + part.partInfo.name + " (run with --addons freeiva and an EVA entrance)"); return; }
            int n = a.Length > 0 ? int.Parse(a[0]) : 0;
            if (n < 0 || n >= hatches.Count) { Console.WriteLine("hatches: " + string.Join(", ", hatches.Select((h, i) => i + " " + h.name))); return; }
            InternalModule hatch = hatches[n];
            Type type = hatch.GetType();
            var position = type.GetField("LastEVAPosition", BindingFlags.Public | BindingFlags.Static);
            position.SetValue(null, new Vector3(float.NaN, float.NaN, float.NaN));
            type.GetMethod("SetDesiredOpen").Invoke(hatch, new object[] { true });
            Frames(FramesPerCommand);
            var airlock = (Transform)type.GetField("airlockTransform").GetValue(hatch);
            var went = (Vector3)position.GetValue(null);
            Console.WriteLine("hatch " + n + " " + hatch.name + ": airlock " + (airlock ? airlock.name + " world " + V(airlock.position) : "-")
                + " CanEVA=" + type.GetProperty("CanEVA").GetValue(hatch, null)
                + (float.IsNaN(went.x) ? "; nobody went out" : "; kerbal went out at " + V(went)));
        };
    }
}
