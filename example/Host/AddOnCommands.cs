// Host commands for the add-on stand-ins' own actions: `hatch N` (FreeIVA), `rpm METHOD [TYPE] [VALUE]`, `part` (RPM, HullCam VDS),
// `ivaswitch`, `ivaselect N|TITLE` (Reviva/B9PartSwitch).
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

static partial class Program
{
    /// <summary>
    /// MemberFlags covers public and non-public instance members, so FieldValue can read an
    /// add-on's private fields as well as its public ones. FieldValue throws when the named field
    /// does not exist, because GetField then returns null.
    /// </summary>
    const BindingFlags MemberFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    static object FieldValue(object o, string field) => o.GetType().GetField(field, MemberFlags).GetValue(o);
    /// <summary>
    /// AddOnType searches the loaded assemblies in load order and returns the first type with that
    /// full name. It returns null when no assembly has it, and callers use that null to mean the
    /// add-on is not loaded.
    /// </summary>
    static Type AddOnType(string fullName) => AssemblyLoader.loadedAssemblies.Select(l => l.assembly.GetType(fullName)).FirstOrDefault(t => t != null);
    /// <summary>
    /// ModuleNamed matches modules by full type-name string, so the host needs no compile-time
    /// reference to the add-on's assembly.
    /// </summary>
    static PartModule ModuleNamed(Part part, string fullName) => part.Modules.Cast<PartModule>().FirstOrDefault(m => m.GetType().FullName == fullName);

    /// <summary>
    /// IvaSwitch takes the first B9 switch module with moduleID IVASwitch on the flight vessel's
    /// first part. FlightPart itself throws first if there is no flight vessel.
    /// </summary>
    static PartModule IvaSwitch() => FlightPart.Modules.Cast<PartModule>().FirstOrDefault(m => m.GetType().FullName == "B9PartSwitch.ModuleB9PartSwitch" && (string)FieldValue(m, "moduleID") == "IVASwitch")
        ?? throw new InvalidOperationException("no IVA switch on " + FlightPart.partInfo.name + " (--addons reviva and a preset made for the part)");

    static partial void AddOnCommands()
    {
        Commands["hatch"] = a =>
        {
            Part part = FlightPart;
            // The search covers the IVA model and the part, including inactive children. Distinct
            // lists a hatch reachable from both roots only once.
            var hatches = new[] { part.internalModel?.transform, part.transform }.Where(t => t != null)
                .SelectMany(t => t.GetComponentsInChildren<InternalModule>(true)).Where(m => m.GetType().FullName == "FreeIva.FreeIvaHatch").Distinct().ToList();
            if (hatches.Count == 0) { Console.WriteLine("no FreeIVA hatch in " + part.partInfo.name + " (run with --addons freeiva and an EVA entrance)"); return; }
            // N defaults to 0. An index out of range prints the numbered hatch list instead of
            // failing. A word that is not a number throws, and the main loop reports it.
            int n = a.Length > 0 ? int.Parse(a[0]) : 0;
            if (n < 0 || n >= hatches.Count) { Console.WriteLine("hatches: " + string.Join(", ", hatches.Select((h, i) => i + " " + h.name))); return; }
            InternalModule hatch = hatches[n];
            Type type = hatch.GetType();
            type.GetMethod("SetDesiredOpen").Invoke(hatch, new object[] { true });
            // Frames run between the open request and the reads, so the airlock and CanEVA printed
            // are their values after FramesPerCommand frames.
            Frames(FramesPerCommand);
            var airlock = (Transform)type.GetField("airlockTransform").GetValue(hatch);
            // This uses Unity's bool conversion of the transform, so a null or destroyed airlock
            // prints "-".
            Console.WriteLine("hatch " + n + " " + hatch.name + ": airlock " + (airlock ? airlock.name + " world " + V(airlock.position) : "-")
                + " CanEVA=" + type.GetProperty("CanEVA").GetValue(hatch, null));
        };
        Commands["rpm"] = a =>
        {
            // As an RPM prop does at its start: find the part's computer from a prop, then ask it for the delegate.
            Part part = FlightPart;
            Type computer = AddOnType("JSI.RasterPropMonitorComputer")
                ?? throw new InvalidOperationException("RPM is not loaded (--addons rpm)");
            // The computer is found from the IVA's first prop. Without an IVA or props, the part's
            // own computer module is used instead, and GetMethod then receives a null prop.
            InternalProp prop = part.internalModel?.props.FirstOrDefault();
            object comp = prop != null ? computer.GetMethod("FindFromProp").Invoke(null, new object[] { prop }) : ModuleNamed(part, computer.FullName);
            if (comp == null) { Console.WriteLine("no RPM computer on " + part.partInfo.name); return; }
            // METHOD (a[0]) is required, and a missing one throws. TYPE defaults to Func<double>.
            string kind = a.Length > 1 ? a[1] : "Func<double>";
            Type type = kind == "Func<bool>" ? typeof(Func<bool>) : kind == "Action<bool>" ? typeof(Action<bool>) : kind == "Func<double>" ? typeof(Func<double>) : throw new ArgumentException("TYPE is Func<double>, Func<bool> or Action<bool>");
            var fn = (Delegate)computer.GetMethod("GetMethod").Invoke(comp, new object[] { a[0], prop, type });
            if (fn == null) { Console.WriteLine("rpm " + a[0] + " as " + kind + ": no delegate"); return; }
            Console.WriteLine("rpm " + a[0] + " as " + kind + ": delegate " + fn.Method.DeclaringType?.Name + "." + fn.Method.Name);
            if (fn is Action<bool> act)
            {
                // The value defaults to true. For example, "rpm NAME Action<bool>" calls the
                // action with true.
                bool value = a.Length < 3 || bool.Parse(a[2]);
                act(value);
                Frames(FramesPerCommand);
                Console.WriteLine("called with " + value.ToString().ToLowerInvariant());
            }
            else Console.WriteLine("result " + Convert.ToString(fn.DynamicInvoke(), System.Globalization.CultureInfo.InvariantCulture));
            // HullCam's own camera list, the one its camera cycling goes through.
            Type hullcam = AddOnType("HullcamVDS.MuMechModuleHullCamera");
            // When HullCam is not loaded, hullcam is null and the empty array makes the loop print
            // nothing. sCameras is static, hence GetValue(null).
            foreach (PartModule m in (IList)hullcam?.GetField("sCameras").GetValue(null) ?? new PartModule[0])
                Console.WriteLine("  hullcam " + FieldValue(m, "cameraName") + " on " + m.part.partInfo.name + " active=" + FieldValue(m, "camActive") + " enabled=" + FieldValue(m, "camEnabled"));
        };
        Commands["part"] = a =>
        {
            PrintTree(FlightPart.transform, 1);
            // The filter is by namespace rather than exact type, so subclasses of the hull camera
            // in HullcamVDS are listed too.
            foreach (PartModule m in FlightPart.Modules.Cast<PartModule>().Where(m => m.GetType().Namespace == "HullcamVDS"))
                Console.WriteLine(" hullcam " + FieldValue(m, "cameraName") + " transform=" + FieldValue(m, "cameraTransformName") + " position " + V((UnityEngine.Vector3)FieldValue(m, "cameraPosition"))
                    + " forward " + V((UnityEngine.Vector3)FieldValue(m, "cameraForward")) + " up " + V((UnityEngine.Vector3)FieldValue(m, "cameraUp")));
            foreach (UnityEngine.MonoBehaviour t in FlightPart.internalModel?.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true).Where(c => c.GetType().FullName == "JSI.JSITextMesh") ?? Enumerable.Empty<UnityEngine.MonoBehaviour>())
                Console.WriteLine(" label #" + t.GetComponentInParent<InternalProp>().propID + " text=\"" + t.GetType().GetProperty("text").GetValue(t, null) + "\" material=" + (t.GetComponent<UnityEngine.MeshRenderer>()?.sharedMaterial != null));
        };
        Commands["ivaswitch"] = a =>
        {
            PartModule b9 = IvaSwitch();
            IList subtypes = (IList)FieldValue(b9, "subtypes");
            int current = (int)FieldValue(b9, "currentSubtypeIndex");
            PartModule reviva = ModuleNamed(b9.part, "Reviva.ModuleIVASwitch");
            // internalName prints "-" when the part has no Reviva module.
            Console.WriteLine(b9.part.partInfo.name + " IVA switch (" + subtypes.Count + "), internalName=" + (reviva == null ? "-" : FieldValue(reviva, "internalName")) + ", IVA=" + (b9.part.internalModel?.internalName ?? "none") + ":");
            for (int i = 0; i < subtypes.Count; i++)
                Console.WriteLine((i == current ? " *" : "  ") + i + " " + FieldValue(subtypes[i], "title") + " [" + FieldValue(subtypes[i], "subtypeName") + "]");
        };
        Commands["ivaselect"] = a =>
        {
            PartModule b9 = IvaSwitch();
            var subtypes = ((IList)FieldValue(b9, "subtypes")).Cast<object>().ToList();
            // The choice is all remaining words joined, so titles with spaces work.
            string key = Rest(a, 0);
            // An in-range number picks by index. Anything else is matched exactly against title or
            // subtypeName. For example, with three subtypes "2" picks the third, while "5" is
            // looked up as a name and throws unless some subtype is called "5".
            object pick = int.TryParse(key, out int n) && n >= 0 && n < subtypes.Count ? subtypes[n] : subtypes.FirstOrDefault(s => (string)FieldValue(s, "title") == key || (string)FieldValue(s, "subtypeName") == key)
                ?? throw new ArgumentException("no IVA-switch choice " + key);
            b9.GetType().GetMethod("SwitchSubtype").Invoke(b9, new[] { FieldValue(pick, "subtypeName") });
            // The IVA name and prop count are read after FramesPerCommand frames, not straight
            // after the switch call.
            Frames(FramesPerCommand);
            Console.WriteLine("selected " + FieldValue(pick, "title") + "; IVA=" + (b9.part.internalModel?.internalName ?? "none") + " props=" + (b9.part.internalModel?.props.Count ?? 0));
        };
    }
}
