// The host's part: loads the plugin as BepInEx does, starts the game in a level, then runs the commands read
// from standard input, one a line, until the input ends; then the game quits.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    static void Main()
    {
        // Takes the plugin folder from the assembly metadata keyed PluginFolder; First throws if
        // that entry is absent.
        Chainloader.Start(typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "PluginFolder").Value);
        LevelGenerator.Generate();
        // This frame runs Start for each behaviour. At 1/60 s the clock is still short of the
        // first 0.02 s fixed step, so FixedUpdate first runs a frame later.
        Engine.Frame();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Empty words from repeated spaces are dropped, and only the first two words count, so
            // "press  W x" runs press W.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0) Run(words[0], words.Length > 1 ? words[1] : "");
        }
        Engine.Quit();
    }

    static void Run(string command, string arg)
    {
        float number;
        bool isNumber = float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        Key key;
        // Digits would parse as any key value, so numeric text is refused; case is ignored.
        bool isKey = Enum.TryParse(arg, true, out key) && !int.TryParse(arg, out _);
        switch (command)
        {
            case "press" when isKey: Keyboard.current.Press(key); break;
            case "hold" when isKey: Keyboard.current.Hold(key); break;
            case "release" when isKey: Keyboard.current.Release(key); break;
            case "press": case "hold": case "release": Console.WriteLine("Unknown key: " + arg); break;
            case "click": Mouse.current.Click(); break;
            case "turn" when isNumber:
                // Positive degrees turn right about world up: "turn 90" brings a forward of (0, 0,
                // 1) to (1, 0, 0).
                if (PlayerController.instance != null) PlayerController.instance.transform.Rotate(0f, number, 0f, Space.World);
                break;
            // Engine.Run rounds to whole 1/60 s frames: "wait 1" runs 60 frames, and "wait 0.005"
            // runs none.
            case "wait" when isNumber: Engine.Run(number); break;
            case "show": Show(); break;
            case "inspect": Inspect(arg); break;
            case "level": SemiFunc.mainMenu = false; LevelGenerator.Generate(); break;
            case "menu": SemiFunc.mainMenu = true; LevelGenerator.Generate(); break;
            case "multiplayer" when arg == "on" || arg == "off": SemiFunc.multiplayer = arg == "on"; break;
            default: Console.WriteLine("Unknown command: " + (command + " " + arg).Trim()); break;
        }
    }

    static void Show()
    {
        Console.WriteLine("Cameras:");
        foreach (var shot in Engine.Picture) Console.WriteLine("  " + shot);
        Console.WriteLine("GUI:");
        foreach (var label in Engine.Labels) Console.WriteLine("  " + label);
        Console.WriteLine("Sounds:");
        foreach (var sound in Engine.Sounds) Console.WriteLine("  " + sound);
        // Only the sounds are cleared here, so each show lists the sounds since the last one; the
        // engine rebuilds pictures and labels every frame.
        Engine.Sounds.Clear();
        Console.WriteLine("Objects:");
        foreach (var go in Engine.Objects.Where(o => o.transform.parent == null)) Tree(go.transform, "  ");
    }

    static void Tree(Transform t, string indent)
    {
        Console.WriteLine(indent + t.gameObject.name + " " + t.position + (t.gameObject.activeSelf ? "" : " (inactive)"));
        // Keeping only transforms whose parent is t visits each direct child once, inactive ones
        // included.
        foreach (var child in t.GetComponentsInChildren<Transform>(true).Where(c => c.parent == t)) Tree(child, indent + "  ");
    }

    /// <summary>The named object's components and their fields, as an editor's inspector shows them.</summary>
    static void Inspect(string name)
    {
        var go = Engine.Objects.FirstOrDefault(o => o.name == name);
        if (go == null) { Console.WriteLine("No object named " + name); return; }
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        // Takes this object's own components, inactive ones too; the filter drops those found on
        // its descendants.
        foreach (var c in go.GetComponentsInChildren<Component>(true).Where(c => c.gameObject == go))
        {
            Console.WriteLine(c.GetType().Name);
            // Walks up the base types and stops at the engine's base classes. DeclaredOnly lists
            // each member once, at the class that declares it.
            for (Type t = c.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                // Skips fields whose names contain '<', which no C# identifier can; auto-property
                // values print through the property loop instead.
                foreach (var f in t.GetFields(flags).Where(f => !f.Name.Contains('<')))
                    Console.WriteLine("  " + f.Name + " = " + Format(f.GetValue(c)));
                foreach (var p in t.GetProperties(flags).Where(p => p.GetMethod != null && p.GetMethod.IsPublic && p.GetIndexParameters().Length == 0))
                    Console.WriteLine("  " + p.Name + " = " + Format(p.GetValue(c)));
            }
        }
    }

    /// <summary>
    /// Floats get up to three decimals in invariant form: 1.23456 prints 1.235 and 2 prints 2; null
    /// prints null.
    /// </summary>
    static string Format(object v) => v is float f ? f.ToString("0.###", CultureInfo.InvariantCulture) : v?.ToString() ?? "null";
}
