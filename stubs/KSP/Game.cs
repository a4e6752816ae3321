// Stand-in for KSP's game-wide services (Assembly-CSharp): add-on start-up, scenes, settings, events, input locks, action and field attributes; not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, EditorAny }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute { }

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name;
        public LoadedAssembly(Assembly assembly) { this.assembly = assembly; name = assembly.GetName().Name; }
    }
    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public static class KSPUtil
{
    /// <summary>
    /// Here the root is the working directory at start-up and can be reassigned, unlike KSP, where
    /// it is the game's install folder.
    /// </summary>
    public static string ApplicationRootPath { get; set; } = Path.GetFullPath(".") + Path.DirectorySeparatorChar;
}

public static class GameSettings
{
    public static float FEMALE_EYE_OFFSET_SCALE = 0.95f, FEMALE_EYE_OFFSET_X = 0f, FEMALE_EYE_OFFSET_Y = -0.01f, FEMALE_EYE_OFFSET_Z = 0f;
}

public enum GameScenes { LOADING, MAINMENU, EDITOR, FLIGHT }

public static class HighLogic
{
    static GUISkin skin;
    public static GameScenes LoadedScene { get; set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static GUISkin Skin => skin ? skin : (skin = new GUISkin());
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { if (!handlers.Contains(evt)) handlers.Add(evt); }
    public void Remove(OnEvent evt) => handlers.Remove(evt);
    public void Fire() { foreach (var h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { if (!handlers.Contains(evt)) handlers.Add(evt); }
    public void Remove(OnEvent evt) => handlers.Remove(evt);
    public void Fire(T data) { foreach (var h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
}

[Flags]
public enum ControlTypes : ulong { EDITOR_LOCK = ~0UL }

public static class InputLockManager
{
    public static Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = locks; return locks; }
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
}

public enum KSPActionGroup { None }
public enum KSPActionType { Activate }

public class KSPActionParam
{
    /// <summary>
    /// Both arguments are dropped in this stub, whereas KSP's KSPActionParam keeps the action group
    /// and action type for the handler.
    /// </summary>
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { }
}
