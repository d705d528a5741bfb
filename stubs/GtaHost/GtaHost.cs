// Stand-in for the game's script host (the loader part of ScriptHookVDotNet), NOT the real thing.
// The game loads the mod's assembly, creates each of its Script classes, calls Tick every frame (or at the
// script's Interval), passes key presses as KeyDown and raises Aborted when the scripts are unloaded. This
// program does that outside the game, with Mono:
//     mono GtaHost.exe [path/to/GarriBex.dll]      (default: GarriBex.dll beside GtaHost.exe)
// Each line read from standard input is a key name as System.Windows.Forms.Keys spells it (F5, F11, Up, Down,
// Return, Back ...), with modifiers joined by '+' (Alt+F11, Ctrl+Up); `quit` (or Ctrl+C) raises Aborted and exits.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA;

static class GtaHost
{
    const int FrameMs = 16; // about 60 frames a second

    static int Main(string[] args)
    {
        string path = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarriBex.dll"));
        var scripts = new List<Script>();
        foreach (Type type in Assembly.LoadFrom(path).GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
        {
            scripts.Add((Script)Activator.CreateInstance(type));
            Console.WriteLine("[host] script " + type.FullName + " started from " + Path.GetFileName(path));
        }
        if (scripts.Count == 0) { Console.Error.WriteLine("[host] no Script class in " + path); return 1; }

        // Keys arrive on another thread but reach the scripts on the tick thread, as in the game.
        var input = new ConcurrentQueue<string>();
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; input.Enqueue("quit"); };
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) input.Enqueue(line.Trim()); }) { IsBackground = true }.Start();

        var lastTick = new Dictionary<Script, int>();
        while (true)
        {
            while (input.TryDequeue(out string line))
            {
                if (line.Length == 0) continue;
                if (line.Equals("quit", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (Script script in scripts) try { script.RaiseAborted(); } catch (Exception ex) { Console.WriteLine("[host] " + ex); }
                    Console.WriteLine("[host] scripts aborted; exiting");
                    return 0;
                }
                Keys key = Keys.None; bool known = true;
                foreach (string part in line.Split('+'))
                {
                    string name = part.Trim().Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ? "Control" : part.Trim();
                    Keys k; if (Enum.TryParse(name, true, out k)) key |= k; else known = false;
                }
                if (!known) { Console.WriteLine("[host] unknown key: " + line); continue; }
                Console.WriteLine("[host] key " + line);
                foreach (Script script in scripts.ToArray()) Run(scripts, script, () => script.RaiseKeyDown(new KeyEventArgs(key)));
            }
            foreach (Script script in scripts.ToArray())
            {
                int now = Game.GameTime, last;
                if (lastTick.TryGetValue(script, out last) && now - last < script.Interval) continue;
                lastTick[script] = now;
                Run(scripts, script, () => script.RaiseTick());
            }
            Thread.Sleep(FrameMs);
        }
    }

    /// <summary>As in the game, a script whose handler throws is reported and aborted.</summary>
    static void Run(List<Script> scripts, Script script, Action call)
    {
        try { call(); }
        catch (Exception ex)
        {
            Console.WriteLine("[host] script " + script.GetType().FullName + " aborted: " + ex);
            scripts.Remove(script);
            try { script.RaiseAborted(); } catch { }
        }
    }
}
