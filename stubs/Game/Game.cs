// Stand-in for the game and BepInEx's chainloader, which can't run here: it plays the host's part
// and no more. It creates the local "Player", adds each [BepInPlugin] class to a GameObject and
// runs frames, about 60 a second, taking one command a line from standard input between frames.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using MonBazouMultiplayer;
using UnityEngine;

public static class Game
{
    public static GameObject LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        // Only the types in the plugin's own assembly are scanned, in the order GetTypes returns
        // them, whereas BepInEx's chainloader loads every plugin assembly it finds and orders
        // plugins by their declared dependencies.
        foreach (var type in typeof(MultiplayerPlugin).Assembly.GetTypes())
        {
            if (type.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(type);
        }
        return manager;
    }

    // Update, then OnGUI twice as Unity does: a pass that takes the input, and one that draws.
    public static void Frame(GameObject plugins, float deltaTime)
    {
        Time.deltaTime = deltaTime;
        plugins.SendMessage("Update");
        GUI.Pass(() => plugins.SendMessage("OnGUI"));
        GUI.Pass(() => plugins.SendMessage("OnGUI"));
    }

    public static void Main()
    {
        var player = new GameObject("Player") { tag = "Player" };
        var plugins = LoadPlugins();
        var commands = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Enqueue(line);
            commands.Enqueue("quit");
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds;
            Frame(plugins, (float)(now - last));
            last = now;
            if (commands.TryDequeue(out string command) && !Run(command, player))
            {
                // Only the plugin manager is told of the quit here, whereas Unity sends
                // OnApplicationQuit to all GameObjects.
                plugins.SendMessage("OnApplicationQuit");
                return;
            }
            Thread.Sleep(16);
        }
    }

    private static bool Run(string command, GameObject player)
    {
        string[] words = command.Split(' ', 3);
        try
        {
            switch (words[0])
            {
                case "show":
                    for (int i = 0; i < GUI.Controls.Length; i++) Console.WriteLine($"{i}. {GUI.Controls[i]}");
                    foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>())
                    {
                        var renderer = go.GetComponent<Renderer>();
                        Console.WriteLine($"objeto {go.name} {go.transform.position}{(renderer != null ? " " + renderer.material.color : "")}");
                    }
                    break;
                case "click": GUI.Click(int.Parse(words[1])); break;
                case "type": GUI.Type(int.Parse(words[1]), words.Length > 2 ? words[2] : ""); break;
                case "move":
                    var xyz = command.Split(' ').Skip(1).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    player.transform.position = new Vector3(xyz[0], xyz[1], xyz[2]);
                    break;
                case "quit": return false;
                default: Console.WriteLine("Comandos: show, click N, type N TEXTO, move X Y Z, quit"); break;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
        {
            Console.WriteLine("Comando inválido: " + command);
        }
        return true;
    }
}
