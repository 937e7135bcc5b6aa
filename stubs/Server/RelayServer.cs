// Stand-in for the game's relay server, which can't be had here, written from what the plugin sends
// and expects: rooms over WebSocket at ws://HOST:PORT/ws, and a LAN beacon by UDP to port 5001.
// Arguments: [port, default 5000] [beacon address, default 127.0.0.1] [server name].
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public static class RelayServer
{
    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    private static readonly Dictionary<string, List<Member>> rooms = new Dictionary<string, List<Member>>();

    public static async Task Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
        string beacon = args.Length > 1 ? args[1] : "127.0.0.1";
        string name = args.Length > 2 ? args[2] : Environment.MachineName;
        Start(port, beacon, name);
        await Task.Delay(Timeout.Infinite);
    }

    public static void Start(int port, string beaconAddress, string name)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://*:{port}/");
        listener.Start();
        Console.WriteLine($"Servidor ouvindo em ws://*:{port}/ws; beacon para {beaconAddress}:5001");
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                if (context.Request.Url.AbsolutePath == "/ws" && context.Request.IsWebSocketRequest)
                {
                    _ = Serve((await context.AcceptWebSocketAsync(null)).WebSocket);
                }
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
        });
        _ = Task.Run(async () =>
        {
            using var udp = new UdpClient();
            byte[] datagram = Encoding.UTF8.GetBytes("MONBAZOU_SERVER|" + name);
            var target = new IPEndPoint(IPAddress.Parse(beaconAddress), 5001);
            while (true)
            {
                await udp.SendAsync(datagram, datagram.Length, target);
                await Task.Delay(2000);
            }
        });
    }

    private static async Task Serve(WebSocket socket)
    {
        var me = new Member(socket);
        var buffer = new byte[8192];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);
                await Handle(me, text.ToString());
            }
        }
        catch (WebSocketException) { }
        finally
        {
            await Leave(me);
            socket.Dispose();
        }
    }

    private static async Task Handle(Member me, string msg)
    {
        string[] parts = msg.Split('|');
        string reply = null;
        lock (rooms)
        {
            if (msg.StartsWith("CMD|CREATE|") && me.Room == null)
            {
                string code;
                do code = new string(Enumerable.Range(0, 5).Select(_ => Letters[Random.Shared.Next(Letters.Length)]).ToArray());
                while (rooms.ContainsKey(code));
                rooms[code] = new List<Member> { me };
                (me.Room, me.Name, reply) = (code, parts[2], "CMD|CREATED|" + code);
                Console.WriteLine($"Sala {code} criada por {me.Name}");
            }
            else if (msg.StartsWith("CMD|JOIN|") && parts.Length > 3 && me.Room == null)
            {
                if (rooms.TryGetValue(parts[2], out var room))
                {
                    room.Add(me);
                    (me.Room, me.Name, reply) = (parts[2], parts[3], "CMD|JOINED|" + parts[2]);
                    Console.WriteLine($"{me.Name} entrou na sala {me.Room}");
                }
                else
                {
                    reply = "CMD|ERROR|Sala não encontrada: " + parts[2];
                }
            }
        }
        if (reply != null) await me.Send(reply);
        else await SendToRoom(me.Room, msg);
    }

    private static async Task Leave(Member me)
    {
        lock (rooms)
        {
            if (me.Room == null) return;
            rooms[me.Room].Remove(me);
            if (rooms[me.Room].Count == 0) rooms.Remove(me.Room);
            Console.WriteLine($"{me.Name} saiu da sala {me.Room}");
        }
        await SendToRoom(me.Room, "CMD|LEAVE|" + me.Name);
    }

    private static async Task SendToRoom(string code, string msg)
    {
        Member[] members;
        lock (rooms) members = code != null && rooms.TryGetValue(code, out var room) ? room.ToArray() : new Member[0];
        foreach (var member in members) await member.Send(msg);
    }

    private class Member
    {
        private readonly WebSocket socket;
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

        public Member(WebSocket socket) => this.socket = socket;

        public string Room { get; set; }
        public string Name { get; set; }

        // A member whose socket has failed is skipped; its own receive loop ends and it leaves.
        public async Task Send(string msg)
        {
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(msg), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception) { }
            finally
            {
                sending.Release();
            }
        }
    }
}
