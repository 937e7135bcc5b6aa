// Drives two plugins as stubs/Game does, against the server stand-in started here on port 5000.
// The first plugin created (Ana) holds UDP port 5001 for LAN discovery.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

public class MultiplayerTests : IDisposable
{
    /// <summary>
    /// Indices in GUI.Controls of the IP, port and room-code text fields; GUI.Type picks a control
    /// by its place in the drawing order, so these move if the menu's layout does.
    /// </summary>
    private const int IpField = 3, PortField = 5, CodeField = 8;
    /// <summary>
    /// Both plugins share this scene and this one "Player", which is why one position set in
    /// GuestJoinsAndPositionsSync is expected on both ghosts.
    /// </summary>
    private static readonly GameObject player = new GameObject("Player") { tag = "Player" };
    private static readonly GameObject ana = Load("Ana", "localhost");
    /// <summary>
    /// Initializers run in text order, so this holds Ana's folder before Bruno's Load, and later
    /// Carla's, point Paths.ConfigPath elsewhere.
    /// </summary>
    private static readonly string anaConfig = Paths.ConfigPath;
    private static readonly GameObject bruno = Load("Bruno", "ws://127.0.0.1:5000/ws");

    /// <summary>
    /// Runs after the static initializers, so the server starts once both plugins exist; its name
    /// is the one FoundServerButtonFillsIpField expects.
    /// </summary>
    static MultiplayerTests()
    {
        // The tests run the frames on a pool thread, which the game never does; the plugin's
        // receive loops need free pool threads even on a machine with few cores.
        ThreadPool.SetMinThreads(16, 16);
        RelayServer.Start(5000, "127.0.0.1", "Servidor Teste");
    }

    // Loads the plugin with a config folder of its own, holding a saved name and IP.
    private static GameObject Load(string name, string ip)
    {
        // Set before the plugin is built, as BaseUnityPlugin's constructor reads it; a fresh
        // folder keeps each plugin's saved values apart.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.belretor.monbazou.multiplayer.cfg"), $"[General]\nServerIP = {ip}\nPlayerName = {name}\n");
        return Game.LoadPlugins();
    }

    private static string[] Menu(GameObject plugin)
    {
        Game.Frame(plugin, 0.02f);
        return GUI.Controls;
    }

    private static void Click(GameObject plugin, string button)
    {
        // One frame finds the button's index and the next delivers the click there, so the menu
        // must draw the same controls both times.
        int i = Array.IndexOf(Menu(plugin), "Button: " + button);
        Assert.True(i >= 0, button);
        GUI.Click(i);
        Game.Frame(plugin, 0.02f);
    }

    private static void Type(GameObject plugin, int field, string text)
    {
        Menu(plugin);
        GUI.Type(field, text);
        Game.Frame(plugin, 0.02f);
    }

    /// <summary>
    /// 23 is the length of "Label: Código da Sala: "; null when no such label is drawn.
    /// </summary>
    private static string RoomCode(GameObject plugin) => Menu(plugin).FirstOrDefault(c => c.StartsWith("Label: Código da Sala: "))?.Substring(23);

    /// <summary>
    /// Two decimals, so (1.5, 2, -3) reads "(1.50, 2.00, -3.00)"; a destroyed ghost is out of the
    /// scene list, so this gives null.
    /// </summary>
    private static string Ghost(string name) => GameObject.Find("Ghost_" + name)?.transform.position.ToString();

    // Runs both plugins' frames until the condition holds, for five seconds at most.
    private static void Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        // Each round runs a frame for both plugins and sleeps to leave time for network replies; a
        // condition already true runs no frame.
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 5, "timed out");
            Game.Frame(ana, 0.02f);
            Game.Frame(bruno, 0.02f);
            Thread.Sleep(10);
        }
    }

    // Host and Join wait as a user would: the receive loop of a closed connection asks for
    // Disconnect once more as it ends, a moment after the socket closes.
    private static string Host()
    {
        Thread.Sleep(100);
        // Other tests leave the port-5002 address or "outro" in Ana's IP field, so it is set again
        // each time.
        Type(ana, IpField, "127.0.0.1");
        Click(ana, "CRIAR SALA (HOST)");
        Until(() => RoomCode(ana)?.Length > 0);
        return RoomCode(ana);
    }

    private static void Join(string code)
    {
        Thread.Sleep(100);
        // Lower case and padded, so the join needs the plugin to trim and upper-case the code
        // before it matches the server's.
        Type(bruno, CodeField, $" {code.ToLower()} ");
        Click(bruno, "ENTRAR NA SALA (GUEST)");
        Until(() => RoomCode(bruno) == code);
    }

    /// <summary>
    /// xUnit disposes each test's instance, but the plugins are static and shared, so a connected
    /// one is disconnected before the next test.
    /// </summary>
    public void Dispose()
    {
        foreach (var plugin in new[] { ana, bruno })
        {
            if (Menu(plugin).Contains("Button: DESCONECTAR")) Click(plugin, "DESCONECTAR");
        }
    }

    [Fact]
    public void LoadedPluginShowsMenuFromConfigAndToggles()
    {
        var carla = Load("Carla", "localhost");
        Assert.Contains("TextField: localhost", Menu(carla));
        Assert.Contains("TextField: 5000", Menu(carla));

        Click(carla, "Esconder Menu Mod");
        Assert.Equal(new[] { "Button: Mostrar Menu Mod" }, Menu(carla));
        Click(carla, "Mostrar Menu Mod");
        Assert.Contains("Button: CRIAR SALA (HOST)", Menu(carla));
    }

    [Fact]
    public void HostCreatesRoomAndSavesAddress()
    {
        Assert.Matches("^[A-Z0-9]+$", Host());
        Assert.Contains("Label: Função: HOST", Menu(ana));
        Assert.Contains("Label: Status: CONECTADO", Menu(ana));
        // Not Paths.ConfigPath, which by now names the folder of the plugin loaded last.
        Assert.Contains("ServerIP = 127.0.0.1", File.ReadAllText(Path.Combine(anaConfig, "com.belretor.monbazou.multiplayer.cfg")));
    }

    [Fact]
    public void GuestJoinsAndPositionsSync()
    {
        Join(Host());
        Assert.Contains("Label: Função: GUEST", Menu(bruno));

        player.transform.position = new Vector3(1.5f, 2, -3);
        Until(() => Ghost("Ana") == "(1.50, 2.00, -3.00)" && Ghost("Bruno") == "(1.50, 2.00, -3.00)");
        var ghosts = UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith("Ghost_")).ToArray();
        Assert.Equal(2, ghosts.Length);
        Assert.All(ghosts, g => Assert.Null(g.GetComponent<Collider>()));
        Assert.All(ghosts, g => Assert.Equal(Color.blue, g.GetComponent<Renderer>().material.color));

        // A ghost that the game destroys, as on a scene change, comes back with the next position.
        UnityEngine.Object.Destroy(GameObject.Find("Ghost_Ana"));
        player.transform.position = new Vector3(4, 5, 6);
        Until(() => Ghost("Ana") == "(4.00, 5.00, 6.00)");
    }

    [Fact]
    public void LeavingClearsGhostsOnBothSides()
    {
        Join(Host());
        Until(() => Ghost("Ana") != null && Ghost("Bruno") != null);

        Click(bruno, "DESCONECTAR");
        Assert.Contains("Label: Status: DESCONECTADO", Menu(bruno));
        // Bruno clears his own ghosts at once; Ana's ghost of Bruno only goes when the server's
        // LEAVE reaches her, hence the wait.
        Assert.Null(Ghost("Ana"));
        Until(() => Ghost("Bruno") == null);
        Assert.Contains("Label: Status: CONECTADO", Menu(ana));
    }

    [Fact]
    public async System.Threading.Tasks.Task ServerClosingTheConnectionClearsGhosts()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:5002/");
        listener.Start();
        Type(ana, IpField, "ws://127.0.0.1:5002/ws");
        Click(ana, "CRIAR SALA (HOST)");
        var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        // The listener plays the server and sends one position as name|POS|x,y,z, so Ana draws a
        // ghost for Bruno.
        await socket.SendAsync(System.Text.Encoding.UTF8.GetBytes("Bruno|POS|1,2,3"), WebSocketMessageType.Text, true, default);
        Until(() => Ghost("Bruno") != null);

        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
        Until(() => Ghost("Bruno") == null && Menu(ana).Contains("Label: Status: DESCONECTADO"));
        listener.Close();
    }

    [Fact]
    public void BadPortAndUnknownRoomLeaveTheButtonsWorking()
    {
        string code = Host();
        Type(bruno, PortField, "abc");
        Click(bruno, "ENTRAR NA SALA (GUEST)");
        Thread.Sleep(300);
        Assert.Contains("Label: Status: DESCONECTADO", Menu(bruno));

        var log = new StringWriter();
        var console = Console.Out;
        // The plugin reports the server's error on the console, so output is caught here and
        // restored in finally.
        Console.SetOut(log);
        try
        {
            Type(bruno, PortField, "5000");
            // Server codes have five characters, so this six-character code never names a room.
            Type(bruno, CodeField, "NADA00");
            Click(bruno, "ENTRAR NA SALA (GUEST)");
            Until(() => log.ToString().Contains("Erro reportado pelo servidor: Sala não encontrada"));
        }
        finally
        {
            Console.SetOut(console);
        }
        Until(() => Menu(bruno).Contains("Label: Status: DESCONECTADO"));
        Join(code);
    }

    [Fact]
    public void FoundServerButtonFillsIpField()
    {
        Type(ana, IpField, "outro");
        Until(() => Menu(ana).Contains("Button: Servidor Teste (127.0.0.1)"));
        Click(ana, "Servidor Teste (127.0.0.1)");
        Assert.Contains("TextField: 127.0.0.1", Menu(ana));
    }
}
