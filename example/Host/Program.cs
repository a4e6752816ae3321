// The host example: plays the game's part for the plug-in (loads it and the add-on stand-ins, starts its add-ons
// at their scenes, runs frames) and turns lines of standard input into the player's actions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

static partial class Program
{
    // Add-on commands: another file adds entries in its implementation of AddOnCommands().
    public static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each --addons key (case-insensitive) names the assemblies to load from the host's own
    /// directory. reviva needs two assemblies.
    /// </summary>
    public static readonly Dictionary<string, string[]> AddOnAssemblies = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["mas"] = new[] { "AvionicsSystems" }, ["rpm"] = new[] { "RasterPropMonitor" }, ["hullcam"] = new[] { "HullCamVDS" },
        ["far"] = new[] { "FerramAerospaceResearch" }, ["freeiva"] = new[] { "FreeIva" }, ["reviva"] = new[] { "Reviva", "B9PartSwitch" },
    };
    static partial void AddOnCommands();

    /// <summary>
    /// Plugin is set once in Main. FlightVessel is replaced by Fly and by undock. FramesPerCommand
    /// frames run after every command that acts on the game.
    /// </summary>
    public static Assembly Plugin;
    public static Vessel FlightVessel;
    public static int FramesPerCommand = 2;
    /// <summary>
    /// started holds every KSPAddon type already started, so that types marked once start only the
    /// first time.
    /// </summary>
    static readonly HashSet<Type> started = new HashSet<Type>();
    static bool quit;

    static int Main(string[] args)
    {
        string root = ".", addons = "";
        // Arguments are read in pairs, and any unknown flag prints usage. A trailing odd word is
        // never reached by the loop, so the check after it catches cases such as a lone "--root".
        for (int i = 0; i + 1 < args.Length; i += 2)
            if (args[i] == "--root") root = args[i + 1];
            else if (args[i] == "--addons") addons = args[i + 1];
            else { Console.WriteLine("usage: Host.exe [--root DIR] [--addons mas,rpm,hullcam,far,freeiva,reviva]"); return 2; }
        if (args.Length % 2 == 1) { Console.WriteLine("usage: Host.exe [--root DIR] [--addons LIST]"); return 2; }
        // Trimming and re-adding the separator gives exactly one separator at the end. For
        // example, "game/" and "game" give the same root.
        KSPUtil.ApplicationRootPath = Path.GetFullPath(root).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        // Unity log messages go to standard output. A stack trace is added only for exceptions.
        Application.logMessageReceived += (text, stack, type) =>
        {
            Console.WriteLine("[" + type + "] " + text);
            if (type == LogType.Exception && !string.IsNullOrEmpty(stack)) Console.WriteLine(stack.TrimEnd());
        };
        BaseCommands();
        // Add-on commands are registered after the base ones, so an add-on entry with the same
        // name replaces the base command.
        AddOnCommands();

        string bin = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        // Keys are trimmed and empty entries dropped, so "rpm, hullcam" works. An unknown key or a
        // missing DLL only prints a message and continues.
        foreach (string key in addons.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
        {
            if (!AddOnAssemblies.TryGetValue(key, out string[] names)) { Console.WriteLine("unknown add-on " + key); continue; }
            foreach (string name in names)
            {
                if (!File.Exists(Path.Combine(bin, name + ".dll"))) { Console.WriteLine("add-on " + key + ": " + name + ".dll is not in " + bin + ", skipped"); continue; }
                // The assembly is loaded by name, which the runtime resolves from the
                // application's directory. That is why the existence check looks in bin.
                Assembly a = Assembly.Load(name);
                // Registering the assembly lets StartAddons and AddOnType find its types. Add-ons
                // are registered before the plug-in, so within each startup their KSPAddon types
                // start first.
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(a));
                Console.WriteLine("loaded add-on " + a.GetName().Name);
            }
        }
        string dll = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/UniversalIVAEditor/Plugins/UniversalIVAEditor.dll");
        if (!File.Exists(dll)) { Console.WriteLine("plug-in not found: " + dll + " (build src/UniversalIVAEditor.csproj)"); return 1; }
        // The plug-in is loaded by path because it lives under the game root, not next to the
        // host.
        Plugin = Assembly.LoadFrom(dll);
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(Plugin));
        Console.WriteLine("loaded plug-in " + Plugin.GetName().Name + " from " + dll);

        // The startup order is: loading scene, Instantly add-ons, one frame, then the game
        // database and part compile, and finally the main menu scene.
        HighLogic.LoadedScene = GameScenes.LOADING;
        StartAddons("Instantly");
        Frames(1);
        GameDatabase.Instance.Load();
        PartLoader.Instance.Compile();
        Console.WriteLine("GameData loaded: " + PartLoader.LoadedPartsList.Count + " parts");
        Scene(GameScenes.MAINMENU, "MainMenu");

        string line;
        // The loop ends on the quit command or at the end of input. Main then returns 0.
        while (!quit && (line = Console.ReadLine()) != null)
        {
            string[] words = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped without echo.
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            if (!Commands.TryGetValue(words[0], out Action<string[]> command)) { Console.WriteLine("unknown command '" + words[0] + "' (commands: " + string.Join(" ", Commands.Keys) + ")"); continue; }
            // A failing command is reported and the loop goes on. For example, a missing argument
            // prints its IndexOutOfRangeException. Exceptions wrapped by reflection calls are
            // unwrapped to show the inner one.
            try { command(words.Skip(1).ToArray()); }
            catch (Exception e) { Console.WriteLine("command failed: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)); }
        }
        return 0;
    }

    /// <summary>
    /// A count of zero or less runs no frames.
    /// </summary>
    public static void Frames(int n) { for (int i = 0; i < n; i++) Player.Frame(); }

    /// <summary>
    /// The scene load comes before LoadedScene is set. The add-ons are then started, so they see
    /// the new scene.
    /// </summary>
    public static void Scene(GameScenes scene, string startup)
    {
        Player.LoadScene();
        HighLogic.LoadedScene = scene;
        StartAddons(startup);
    }

    static void StartAddons(string startup)
    {
        foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
            foreach (Type type in loaded.assembly.GetTypes())
            {
                var attr = type.GetCustomAttributes(typeof(KSPAddon), true).OfType<KSPAddon>().FirstOrDefault();
                // This compares the attribute's startup value by name, for example "EditorAny".
                // Types not marked once get a new GameObject every time their scene is entered.
                if (attr == null || attr.startup.ToString() != startup || attr.once && started.Contains(type)) continue;
                started.Add(type);
                Console.WriteLine("starting " + type.FullName + " (" + startup + ")");
                new GameObject(type.Name).AddComponent(type);
            }
    }

    /// <summary>
    /// When from is past the end, Rest gives an empty string.
    /// </summary>
    static string Rest(string[] a, int from) => string.Join(" ", a.Skip(from));
    static string V(Vector3 v) => "(" + R(v.x) + "," + R(v.y) + "," + R(v.z) + ")";
    static string Q(Quaternion q) => "(" + R(q.x) + "," + R(q.y) + "," + R(q.z) + "," + R(q.w) + ")";
    /// <summary>
    /// Rounding to three decimals can leave -0. The r == 0 test turns that into 0, so "-0" is never
    /// printed. For example, -0.0004 prints "0", 1.5 prints "1.5" and 2 prints "2".
    /// </summary>
    static string R(float f) { double r = Math.Round(f, 3); return (r == 0 ? 0 : r).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
    static Part FlightPart => FlightVessel != null && FlightVessel.parts.Count > 0 ? FlightVessel.parts[0] : throw new InvalidOperationException("no flight vessel: run 'flight PART CREW' first");

    static void BaseCommands()
    {
        Commands["quit"] = a => quit = true;
        // The frame count defaults to 1.
        Commands["frame"] = a => { int n = a.Length > 0 ? int.Parse(a[0]) : 1; Frames(n); Console.WriteLine("ran " + n + " frame(s), frameCount=" + Time.frameCount); };
        Commands["show"] = a => Console.WriteLine(GUIRecorder.Dump().TrimEnd());
        Commands["clipboard"] = a => Console.WriteLine("clipboard: " + GUIUtility.systemCopyBuffer);
        Commands["editor"] = a =>
        {
            Scene(GameScenes.EDITOR, "EditorAny");
            EditorLogic.Begin(a);
            // The launcher persists across scenes. Create fires the ready event itself the first
            // time; later editor visits fire it again so the add-ons started for this scene get it
            // too.
            if (ApplicationLauncher.Instance == null) ApplicationLauncher.Create();
            else GameEvents.onGUIApplicationLauncherReady.Fire();
            Frames(FramesPerCommand);
            Console.WriteLine("editor ship: " + string.Join(", ", EditorLogic.fetch.ship.parts.Select(p => p.partInfo.name)));
        };
        Commands["launcher"] = a =>
        {
            var buttons = ApplicationLauncher.Instance?.buttons;
            if (buttons == null || buttons.Count == 0) { Console.WriteLine("no application-launcher button"); return; }
            // Only the last button, the most recently added, is toggled.
            buttons[buttons.Count - 1].Toggle();
            Frames(FramesPerCommand);
            Console.WriteLine("toggled the launcher button");
        };
        Commands["open"] = a =>
        {
            // The first editor part with that name is used. The plug-in types are looked up with
            // throwOnError, so a renamed type throws here.
            Part part = EditorLogic.fetch?.ship?.parts.FirstOrDefault(p => p.partInfo.name == a[0]) ?? throw new ArgumentException("no editor part " + a[0]);
            bool props = a.Length > 1 && (a[1] == "props" || a[1] == "true");
            Type target = Plugin.GetType("UniversalIVAEditor.PartTarget", true), window = Plugin.GetType("UniversalIVAEditor.EditorWindow", true);
            window.GetMethod("Open", BindingFlags.Public | BindingFlags.Static).Invoke(null, new[] { Activator.CreateInstance(target, new object[] { part }), props });
            Frames(FramesPerCommand);
            Console.WriteLine("opened " + a[0] + (props ? " (props)" : ""));
        };
        Commands["flight"] = a => Fly("flight", a[0], a, null);
        Commands["load"] = a =>
        {
            // The path is relative to the game root. A null from Load or a missing PART node both
            // end in ArgumentException.
            ConfigNode saved = ConfigNode.Load(Path.Combine(KSPUtil.ApplicationRootPath, a[0]))?.GetNode("PART") ?? throw new ArgumentException("no PART node in " + a[0]);
            Fly("loaded", saved.GetValue("name"), a, saved);
        };
        Commands["click"] = a => { bool ok = GUIRecorder.Click(Rest(a, 0)); Frames(FramesPerCommand); Console.WriteLine(ok ? "clicked " + Rest(a, 0) : "no enabled control '" + Rest(a, 0) + "'"); };
        Commands["type"] = a =>
        {
            string name = a[0] == "\"\"" ? "" : a[0]; bool ok = false;
            // A field name may contain spaces, so the longest name is tried first. For "type Ship
            // name Foo" the loop tries the field "Ship name" with text "Foo". If that fails, the
            // fallback tries the field "Ship" with text "name Foo". "" stands for an empty name,
            // and \n in the text becomes a newline.
            for (int n = a.Length - 1; n > 1 && !ok; n--) ok = GUIRecorder.Type(name = string.Join(" ", a.Take(n)), Rest(a, n).Replace("\\n", "\n")); // a field name with spaces
            if (!ok) ok = GUIRecorder.Type(name = a[0] == "\"\"" ? "" : a[0], Rest(a, 1).Replace("\\n", "\n"));
            Frames(FramesPerCommand); Console.WriteLine(ok ? "typed into " + name : "no enabled field '" + a[0] + "'");
        };
        Commands["mouse"] = a =>
        {
            // The third word gets "Mouse" in front, so "down" gives MouseDown. The event defaults
            // to MouseMove and the button to 0.
            var type = a.Length > 2 ? (EventType)Enum.Parse(typeof(EventType), "Mouse" + a[2], true) : EventType.MouseMove;
            GUIRecorder.Mouse(new Vector2(float.Parse(a[0]), float.Parse(a[1])), type, a.Length > 3 ? int.Parse(a[3]) : 0);
            Frames(FramesPerCommand);
            Console.WriteLine("mouse " + type + " at " + a[0] + "," + a[1]);
        };
        Commands["scroll"] = a => { GUIRecorder.Scroll(float.Parse(a[0])); Frames(FramesPerCommand); Console.WriteLine("scrolled " + a[0]); };
        Commands["key"] = a => { GUIRecorder.Key((KeyCode)Enum.Parse(typeof(KeyCode), a[0], true)); Frames(FramesPerCommand); Console.WriteLine("key " + a[0]); };
        Commands["modify"] = a => { GameEvents.onVesselWasModified.Fire(FlightPart.vessel); Frames(FramesPerCommand); Console.WriteLine("vessel modified"); };
        Commands["undock"] = a =>
        {
            // As when the part undocks or decouples: it goes on a new vessel, which is then modified; an emptied vessel is destroyed.
            Part part = FlightPart; Vessel old = FlightVessel;
            // The new vessel is named after the part's title.
            var vessel = new GameObject(part.partInfo.title).AddComponent<Vessel>();
            old.parts.Remove(part);
            // With worldPositionStays false, the part keeps its local pose under the new vessel.
            part.transform.SetParent(vessel.transform, false);
            part.vessel = vessel; vessel.parts.Add(part); vessel.loaded = true;
            // FlightVessel moves to the new vessel, so later commands act on the undocked part.
            FlightGlobals.Vessels.Add(vessel); FlightVessel = vessel;
            GameEvents.onVesselWasModified.Fire(vessel);
            Frames(FramesPerCommand);
            // Unity's Destroy takes effect only at the end of a frame, hence the extra frame after
            // destroying the emptied vessel.
            if (old.parts.Count == 0) { UnityEngine.Object.Destroy(old.gameObject); Frames(1); }
            Console.WriteLine("undocked " + part.partInfo.name + " onto a new vessel");
        };
        Commands["iva"] = a => PrintIva(FlightPart);
        Commands["save"] = a =>
        {
            // Each part of the flight vessel is printed as a saved PART node. Nothing is printed
            // when there is no vessel.
            foreach (Part part in FlightVessel?.parts ?? new List<Part>())
            {
                var node = new ConfigNode("PART");
                new ProtoPartSnapshot(part).Save(node);
                Console.Write(node.ToString());
            }
        };
        Commands["eye"] = a =>
        {
            Part part = FlightPart;
            int n = a.Length > 0 ? int.Parse(a[0]) : 0;
            // The crew index defaults to 0. An index past the part's crew throws.
            ProtoCrewMember crew = part.protoModuleCrew[n];
            // This throws when the part has no IVA or no seat holds that crew member.
            Kerbal kerbal = part.internalModel?.seats.FirstOrDefault(s => s.crew == crew)?.kerbalRef ?? throw new InvalidOperationException(crew.name + " is not seated");
            InternalCamera.Instance.SetTransform(kerbal.eyeTransform, true);
            Transform cam = InternalCamera.Instance.transform;
            Console.WriteLine("camera on " + crew.name + "'s eye: euler " + V(cam.rotation.eulerAngles) + " rotation " + Q(cam.rotation) + " position " + V(cam.position) + " parent " + (cam.parent ? cam.parent.name : "-"));
        };
    }

    // The flight scene with one vessel of partName and CREW (a[1]) aboard; saved is a saved PART node to load it from.
    static void Fly(string said, string partName, string[] a, ConfigNode saved)
    {
        Scene(GameScenes.FLIGHT, "Flight");
        // Crew defaults to 0. saved is null for the flight command.
        FlightVessel = FlightGlobals.Launch(partName, a.Length > 1 ? int.Parse(a[1]) : 0, saved);
        Frames(FramesPerCommand);
        Console.WriteLine(said + " vessel: " + string.Join(", ", FlightVessel.parts.Select(p => p.partInfo.name + " crew=" + p.protoModuleCrew.Count)));
    }

    static void PrintIva(Part part)
    {
        InternalModel model = part.internalModel;
        Console.WriteLine(part.partInfo.name + " airlock " + (part.airlock ? part.airlock.name : "-"));
        // Every tagged transform in the part, including inactive ones, is listed, with its box
        // collider size when it has one.
        foreach (Transform t in part.GetComponentsInChildren<Transform>(true).Where(t => t.gameObject.tag != "Untagged"))
            Console.WriteLine(" " + t.gameObject.tag + " " + t.name + " in " + t.parent.name + " local " + V(t.localPosition) + " " + V(t.localRotation.eulerAngles) + " world " + V(t.position)
                + (t.GetComponent<BoxCollider>() is BoxCollider box ? " box " + V(box.size) + (box.isTrigger ? " trigger" : "") : ""));
        if (model == null) { Console.WriteLine(part.partInfo.name + ": no IVA"); return; }
        Console.WriteLine(part.partInfo.name + " IVA " + model.internalName + ":");
        PrintTree(model.transform, 1);
        Console.WriteLine(" props (" + model.props.Count + "):");
        foreach (InternalProp prop in model.props)
            Console.WriteLine("  #" + prop.propID + " " + prop.propName + (prop.gameObject.activeInHierarchy ? "" : " (inactive)")
                + (prop != model && prop.GetComponentsInChildren<Renderer>(true).Length > 0 && prop.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled) ? " (hidden)" : "") + " local " + V(prop.transform.localPosition) + " " + V(prop.transform.localRotation.eulerAngles) + " " + V(prop.transform.localScale));
        Console.WriteLine(" seats (" + model.seats.Count + "):");
        for (int i = 0; i < model.seats.Count; i++)
        {
            InternalSeat seat = model.seats[i];
            // Seats without a seat transform print no world position.
            Console.WriteLine("  " + i + " " + seat.seatTransformName + " crew=" + (seat.crew?.name ?? "-") + " kerbal=" + (seat.kerbalRef ? "yes" : "no")
                + (seat.seatTransform ? " world " + V(seat.seatTransform.position) + " " + V(seat.seatTransform.rotation.eulerAngles) : ""));
        }
    }

    static void PrintTree(Transform t, int depth)
    {
        Console.WriteLine(new string(' ', depth) + t.name + (t.gameObject.activeSelf ? "" : " (inactive)") + " local " + V(t.localPosition) + " " + V(t.localRotation.eulerAngles) + " " + V(t.localScale)
            + " world " + V(t.position) + " " + V(t.rotation.eulerAngles));
        // The tree is printed depth-first with one space of indent per level. Iterating a
        // Transform visits its direct children.
        foreach (Transform child in t) PrintTree(child, depth + 1);
    }
}
