using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

/// <summary>
/// The engine's part: builds the boot object and runs frames, about 30 a second, until the process
/// is stopped. "encrypt DIR" runs the editor's Lua encryption step on the .bytes files under DIR.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "encrypt")
        {
            LuaCrypt.CrypyLua(args[1]);
            return;
        }

        var boot = new GameObject("GameEngine");
        boot.AddComponent<GameEngine>();
        boot.AddComponent<TouchMgr>();

        var clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds;
            Engine.Frame((float)(now - last));
            last = now;
            Thread.Sleep(Math.Max(0, (int)(1000.0 / 30 - (clock.Elapsed.TotalSeconds - now) * 1000)));
        }
    }
}
