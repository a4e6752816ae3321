// Stand-in for RasterPropMonitor's per-part computer and its plug-in data providers (RasterPropMonitor.dll); not the real add-on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JSI
{
    public class RasterPropMonitorComputer : PartModule
    {
        internal List<IJSIModule> installedModules = new List<IJSIModule>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            if (HighLogic.LoadedSceneIsEditor) return;
            IJSIModule.CreateJSIModules(installedModules, vessel);
            GameEvents.onVesselWasModified.Add(onVesselWasModified);
        }

        void OnDestroy() { GameEvents.onVesselWasModified.Remove(onVesselWasModified); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void onVesselChange(Vessel v) { if (v == vessel) foreach (IJSIModule m in installedModules) m.vessel = v; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void onVesselWasModified(Vessel v) { if (v == vessel) foreach (IJSIModule m in installedModules) m.vessel = v; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Delegate GetMethod(string packedMethod, InternalProp internalProp, Type delegateType) => Resolve(packedMethod, delegateType);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Delegate GetInternalMethod(string packedMethod, Type delegateType) => Resolve(packedMethod, delegateType);

        // "Provider:Method" against the public instance methods of the installed provider of that class name.
        Delegate Resolve(string packedMethod, Type delegateType)
        {
            string[] parts = (packedMethod ?? "").Split(':');
            if (parts.Length != 2) return null;
            if (installedModules.Count == 0 && vessel != null) IJSIModule.CreateJSIModules(installedModules, vessel);
            foreach (IJSIModule module in installedModules.Where(m => m.GetType().Name == parts[0]))
                foreach (MethodInfo method in module.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == parts[1]))
                {
                    Delegate d = Delegate.CreateDelegate(delegateType, module, method, false);
                    if (d != null) return d;
                }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RasterPropMonitorComputer FindFromProp(InternalProp prop)
        {
            Part part = prop.part;
            if (part == null) return null;
            return part.Modules.Cast<PartModule>().OfType<RasterPropMonitorComputer>().FirstOrDefault()
                ?? (RasterPropMonitorComputer)part.AddModule("RasterPropMonitorComputer", true);
        }
    }

    public class IJSIModule
    {
        public static readonly List<Type> x_registeredTypes = new List<Type>();
        public Vessel vessel;
        public IJSIModule(Vessel v) { vessel = v; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateJSIModules(List<IJSIModule> modules, Vessel vessel)
        {
            foreach (Type t in typeof(IJSIModule).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(IJSIModule))))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            foreach (Type t in x_registeredTypes)
                if (!modules.Any(m => m.GetType() == t)) modules.Add((IJSIModule)Activator.CreateInstance(t, new object[] { vessel }));
        }
    }

    /// <summary>
    /// GetFlapSetting gives a fixed 0 here, even when farFound is true; RasterPropMonitor's own
    /// JSIFAR asks FAR for the current flap setting when FAR is loaded.
    /// </summary>
    public class JSIFAR : IJSIModule
    {
        public static bool farFound;
        static JSIFAR()
        {
            farFound = AssemblyLoader.loadedAssemblies.Any(a => a.name == "FerramAerospaceResearch");
            x_registeredTypes.Add(typeof(JSIFAR));
        }
        public JSIFAR(Vessel v) : base(v) { }
        // FAR's flaps start retracted, and nothing here deploys them.
        public double GetFlapSetting() => 0;
    }

    public class JSIChatterer : IJSIModule
    {
        public static bool chattererFound;
        static JSIChatterer()
        {
            chattererFound = AssemblyLoader.loadedAssemblies.Any(a => a.name == "Chatterer");
            x_registeredTypes.Add(typeof(JSIChatterer));
        }
        public JSIChatterer(Vessel v) : base(v) { }
        /// <summary>
        /// Returns true whenever Chatterer is loaded and a vessel is set; RasterPropMonitor's own
        /// JSIChatterer instead asks Chatterer whether its radio is actually active.
        /// </summary>
        public bool RadioActive() => chattererFound && vessel != null;
    }

    public class JSIInternalRPMButtons : IJSIModule
    {
        static JSIInternalRPMButtons() { x_registeredTypes.Add(typeof(JSIInternalRPMButtons)); }
        public JSIInternalRPMButtons(Vessel v) : base(v) { }
        IEnumerable<Light> Lights => vessel == null ? Enumerable.Empty<Light>() : vessel.parts.Where(p => p.internalModel != null).SelectMany(p => p.internalModel.GetComponentsInChildren<Light>(true));
        public void ButtonCabinLights(bool state) { foreach (Light l in Lights) l.enabled = state; }
        public bool ButtonCabinLightsState() => Lights.Any(l => l.enabled);
    }
}
