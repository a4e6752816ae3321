// Stand-in for the MAS avionics add-on (AvionicsSystems.dll): flight computer, prop modules, utilities; not the real add-on.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AvionicsSystems
{
    public static class Utility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ConfigNode GetPartModuleConfigNode(Part part, string moduleName, int index)
            => part?.partInfo?.partConfig?.GetNodes("MODULE").Where(n => n.GetValue("name") == moduleName).ElementAtOrDefault(index);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ComplainLoudly(string message) => Debug.LogError("[MAS] " + message);
    }

    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class MASPersistent : MonoBehaviour
    {
        public static bool PersistentsLoaded { get; private set; }
        void Awake() => DontDestroyOnLoad(gameObject);
        void Update() => PersistentsLoaded = HighLogic.LoadedSceneIsFlight;
    }

    public class MASFlightComputer : PartModule
    {
        [KSPField] public string flightComputerId = string.Empty;
        public bool initialized { get; private set; }
        internal ConfigNode script;
        internal ConfigNode fcProxy;
        internal GameObject audioObject;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MASFlightComputer Instance(Part part)
        {
            if (part != null) foreach (PartModule module in part.Modules) if (module is MASFlightComputer computer && computer.initialized) return computer;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            var config = Utility.GetPartModuleConfigNode(part, "MASFlightComputer", 0);
            if (config == null) { Utility.ComplainLoudly("MASFlightComputer: no configuration for part " + part?.partInfo?.name); return; }
            if (!MASPersistent.PersistentsLoaded) return;
            audioObject = new GameObject("MASFlightComputer audio");
            audioObject.transform.SetParent(part.transform, false);
            if (string.IsNullOrEmpty(flightComputerId)) flightComputerId = System.Guid.NewGuid().ToString("D");
            script = config;
            fcProxy = config.GetNode("PERSISTENT_VARIABLES") ?? new ConfigNode("PERSISTENT_VARIABLES");
            initialized = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            if (!initialized) return;
            if (audioObject != null) Destroy(audioObject);
            audioObject = null; script = null; fcProxy = null; initialized = false;
        }
    }

    /// <summary>
    /// MASCamera has no members in this stub; the MAS module of this name drives a camera mounted
    /// on the part.
    /// </summary>
    public class MASCamera : PartModule { }

    internal sealed class VariableRegistrar
    {
        /// <summary>
        /// Does nothing in this stub; MAS's registrar unregisters the variables it registered with
        /// the flight computer.
        /// </summary>
        public void ReleaseResources() { }
    }

    public class MASComponent : InternalModule
    {
        internal bool initialized, currentState;
        internal VariableRegistrar variableRegistrar;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            var comp = MASFlightComputer.Instance(internalProp?.part);
            if (comp == null) { Utility.ComplainLoudly("MASComponent: no flight computer for prop " + internalProp?.propName); return; }
            // The prop's component nodes are not read here; MAS's MASComponent builds its
            // animations and actions from them.
            variableRegistrar = new VariableRegistrar();
            currentState = true; initialized = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            if (!initialized) return;
            variableRegistrar.ReleaseResources(); variableRegistrar = null;
            currentState = false; initialized = false;
        }
    }

    public class MASMonitor : InternalModule
    {
        internal bool initialized, currentState;
        internal VariableRegistrar variableRegistrar;
        internal RenderTexture screen;
        internal GameObject screenSpace;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            var comp = MASFlightComputer.Instance(internalProp?.part);
            if (comp == null) { Utility.ComplainLoudly("MASMonitor: no flight computer for prop " + internalProp?.propName); return; }
            variableRegistrar = new VariableRegistrar();
            // Nothing is ever drawn into screen in this stub; MAS's monitor renders its pages into
            // this texture.
            screen = new RenderTexture(512, 512, 24); screen.Create();
            screenSpace = new GameObject("MASMonitor screen");
            screenSpace.transform.SetParent(transform, false);
            var prop = GameDatabase.Instance.GetConfigs("PROP").FirstOrDefault(c => c.config.GetValue("name") == internalProp.propName)?.config;
            var pages = prop?.GetNodes("MODULE").Where(n => n.GetValue("name") == "MASMonitor").SelectMany(n => n.GetValues("page")) ?? Enumerable.Empty<string>();
            foreach (var page in pages)
                if (!GameDatabase.Instance.GetConfigs("MAS_PAGE").Any(c => c.config.GetValue("name") == page)) Utility.ComplainLoudly("MASMonitor: unknown page " + page);
            currentState = true; initialized = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            if (!initialized) return;
            variableRegistrar.ReleaseResources(); variableRegistrar = null;
            if (screen != null) { screen.Release(); Destroy(screen); }
            if (screenSpace != null) Destroy(screenSpace);
            screen = null; screenSpace = null; currentState = false; initialized = false;
        }
    }
}
