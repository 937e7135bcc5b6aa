/*
 * Connects the game to a WebSocket relay server, creates or joins a room there, and mirrors other
 * players as blue cubes while sending the local player's position. Awake loads the config and
 * starts a UDP listener that fills foundServers from LAN announcements. OnGUI's buttons call
 * HostRoom or JoinRoom, which store the address and call ConnectToServer. A background task then
 * connects, sends a CMD command and runs ReceiveLoop, which pushes each text message into
 * messageQueue. Update drains that queue on the main thread, handles teardown requests raised by
 * the background code through disconnectRequested, and sends the position at about 20 Hz.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MonBazouMultiplayer
{
    [BepInPlugin("com.belretor.monbazou.multiplayer", "Mon Bazou Multiplayer", "1.1.0")]
    public class MultiplayerPlugin : BaseUnityPlugin
    {
        private ConfigEntry<string> configServerIP;
        private ConfigEntry<int> configServerPort;
        private ConfigEntry<string> configPlayerName;

        private ClientWebSocket wsClient;
        private CancellationTokenSource cts;
        /// <summary>
        /// ClientWebSocket allows only one send at a time, and sends come from both the connect
        /// task and the fire-and-forget position sends, so this one-slot semaphore makes them take
        /// turns.
        /// </summary>
        private SemaphoreSlim sendSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Written by the receive task and read by Update, so it must be a thread-safe queue.
        /// </summary>
        private ConcurrentQueue<string> messageQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Keyed by the sender name in POS messages; an entry can hold a Unity object that was
        /// already destroyed, which compares equal to null.
        /// </summary>
        private Dictionary<string, GameObject> otherPlayers = new Dictionary<string, GameObject>();
        private float timer = 0f;

        private bool showMenu = true;
        private string inputIP = "127.0.0.1";
        private string inputPort = "5000";
        private string roomCode = "";
        private bool isHost = false;
        private string inputRoomCode = "";
        private bool isConnecting = false;
        /// <summary>
        /// Volatile because the background task sets it and Update reads it on another thread.
        /// </summary>
        private volatile bool disconnectRequested = false;
        private UdpClient udpScanner;
        /// <summary>
        /// Keyed by sender IP with the advertised name as value; the UDP callback writes it while
        /// OnGUI enumerates it, and a repeat announcement from the same IP replaces the name.
        /// </summary>
        private ConcurrentDictionary<string, string> foundServers = new ConcurrentDictionary<string, string>();

        private void Awake()
        {
            // Bind returns the value already saved in the config file if there is one, so these
            // defaults apply only on first run.
            configServerIP = Config.Bind("General", "ServerIP", "127.0.0.1", "IP do servidor multiplayer");
            configServerPort = Config.Bind("General", "ServerPort", 5000, "Porta do servidor");
            // The int overload of Random.Range excludes its maximum, so a new default name gets a
            // number from 1000 to 9998.
            configPlayerName = Config.Bind("General", "PlayerName", "Player_" + UnityEngine.Random.Range(1000, 9999), "Seu nome no jogo");

            inputIP = configServerIP.Value;
            inputPort = configServerPort.Value.ToString();

            Logger.LogInfo($"Mod Multiplayer (WebSocket) configurado para: {configServerIP.Value}:{configServerPort.Value}");
            StartUdpScanner();
        }

        private void StartUdpScanner()
        {
            try
            {
                // Port 5001 is fixed; if it is already bound the constructor throws, discovery is
                // skipped with a warning, and connecting still works by typing the address.
                udpScanner = new UdpClient(5001);
                udpScanner.BeginReceive(OnUdpRead, null);
                Logger.LogInfo("Scanner UDP iniciado na porta 5001");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Não foi possível iniciar o scanner UDP: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and re-arms itself after each datagram; an exception skips
        /// the re-arm, so listening stops from then on.
        /// </summary>
        private void OnUdpRead(IAsyncResult ar)
        {
            try
            {
                IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = udpScanner.EndReceive(ar, ref ep);
                string msg = Encoding.UTF8.GetString(data);
                if (msg.StartsWith("MONBAZOU_SERVER"))
                {
                    // For example "MONBAZOU_SERVER|Garage" gives the name "Garage", and a bare
                    // "MONBAZOU_SERVER" gives "Servidor".
                    string[] p = msg.Split('|');
                    string name = p.Length > 1 ? p[1] : "Servidor";
                    // The address comes from the sender endpoint, not the payload, and the port is
                    // not taken, so the port field must still be correct.
                    string ip = ep.Address.ToString();
                    foundServers[ip] = name;
                }
                udpScanner.BeginReceive(OnUdpRead, null);
            }
            catch { }
        }

        private void OnGUI()
        {
            if (GUI.Button(new Rect(10, 10, 150, 30), showMenu ? "Esconder Menu Mod" : "Mostrar Menu Mod"))
            {
                showMenu = !showMenu;
            }

            if (!showMenu) return;

            GUI.Box(new Rect(10, 50, 240, 380), "Multiplayer Mon Bazou (WAF)");

            GUI.Label(new Rect(20, 80, 200, 20), "IP / Domínio:");
            inputIP = GUI.TextField(new Rect(20, 100, 200, 20), inputIP);

            GUI.Label(new Rect(20, 125, 200, 20), "Porta:");
            inputPort = GUI.TextField(new Rect(20, 145, 200, 20), inputPort);

            // While a connect is in progress the state is not Open, so the host and join buttons
            // stay visible; isConnecting stops them from starting a second attempt.
            bool isConnected = wsClient != null && wsClient.State == WebSocketState.Open;

            if (!isConnected)
            {
                if (GUI.Button(new Rect(20, 175, 200, 30), "CRIAR SALA (HOST)"))
                {
                    HostRoom();
                }

                GUI.Label(new Rect(20, 210, 200, 20), "Código da Sala:");
                inputRoomCode = GUI.TextField(new Rect(20, 230, 200, 20), inputRoomCode);

                if (GUI.Button(new Rect(20, 255, 200, 30), "ENTRAR NA SALA (GUEST)"))
                {
                    JoinRoom();
                }

                // Servers found on the LAN: a click puts the address into the IP field.
                int y = 295;
                foreach (var server in foundServers)
                {
                    if (GUI.Button(new Rect(20, y, 200, 20), $"{server.Value} ({server.Key})")) inputIP = server.Key;
                    y += 25;
                }
            }
            else
            {
                string role = isHost ? "HOST" : "GUEST";
                GUI.Label(new Rect(20, 180, 200, 20), $"Função: {role}");
                GUI.Label(new Rect(20, 205, 200, 20), $"Código da Sala: {roomCode}");

                if (GUI.Button(new Rect(20, 240, 200, 30), "DESCONECTAR"))
                {
                    Disconnect();
                }
            }

            string status = isConnected ? "CONECTADO" : "DESCONECTADO";
            GUI.Label(new Rect(20, 350, 200, 20), "Status: " + status);
        }

        private void HostRoom()
        {
            if (isConnecting) return;
            // Port text that is not a whole number makes the button do nothing.
            if (int.TryParse(inputPort, out int port))
            {
                // The old socket, ghosts and room code are torn down before the new attempt.
                Disconnect();
                isHost = true;
                // ConnectToServer reads the address from these config entries, not from the text
                // fields.
                configServerIP.Value = inputIP;
                configServerPort.Value = port;
                ConnectToServer();
            }
        }

        private void JoinRoom()
        {
            if (isConnecting) return;
            if (int.TryParse(inputPort, out int port))
            {
                Disconnect();
                isHost = false;
                // Set after Disconnect, which clears roomCode; the reverse order would send an
                // empty code.
                roomCode = inputRoomCode.Trim().ToUpper();
                configServerIP.Value = inputIP;
                configServerPort.Value = port;
                ConnectToServer();
            }
        }

        private void Disconnect()
        {
            // The flags are reset first so a failed or abandoned connect never leaves the menu
            // stuck, and a teardown already asked for is not run again.
            isConnecting = false;
            disconnectRequested = false;
            try
            {
                if (cts != null)
                {
                    cts.Cancel();
                    cts = null;
                }
            }
            catch { }

            try
            {
                if (wsClient != null)
                {
                    wsClient.Dispose();
                    wsClient = null;
                }
            }
            catch { }

            foreach (var player in otherPlayers.Values)
            {
                if (player != null) Destroy(player);
            }
            otherPlayers.Clear();
            roomCode = "";
        }

        private void ConnectToServer()
        {
            if (isConnecting) return;
            isConnecting = true;

            try
            {
                wsClient = new ClientWebSocket();
                cts = new CancellationTokenSource();

                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

                string uriStr = configServerIP.Value.Trim();
                if (!uriStr.StartsWith("ws://") && !uriStr.StartsWith("wss://"))
                {
                    string scheme = (configServerPort.Value == 5000 || configServerPort.Value == 80) ? "ws" : "wss";
                    uriStr = $"{scheme}://{configServerIP.Value}:{configServerPort.Value}/ws";
                }

                Logger.LogInfo($"Estabelecendo conexão com WebSocket WAF: {uriStr}");

                // Connecting and receiving run off the main thread; a failure here shows only as a
                // log entry and a teardown request.
                Task.Run(async () =>
                {
                    try
                    {
                        await wsClient.ConnectAsync(new Uri(uriStr), cts.Token).ConfigureAwait(false);
                        
                        Logger.LogInfo($"Conexão WebSocket e handshake de WAF concluídos com sucesso! State: {wsClient.State}");
                        
                        isConnecting = false;

                        // For a guest this produces, for example, "CMD|JOIN|AB12|Player_1234"; a
                        // host sends only its name and waits for the server to return a code.
                        string cmd = isHost ? $"CMD|CREATE|{configPlayerName.Value}" : $"CMD|JOIN|{roomCode}|{configPlayerName.Value}";
                        Logger.LogInfo($"Transmitindo comando de controle: {cmd}");
                        
                        await SendWebSocketMessage(cmd).ConfigureAwait(false);
                        // The task stays in ReceiveLoop until the socket closes or fails.
                        await ReceiveLoop().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Erro durante conexão/handshake do WebSocket: " + ex.Message);
                        isConnecting = false;
                        // Ghosts cannot be destroyed from this thread, so Update performs the
                        // teardown on its next frame.
                        disconnectRequested = true;
                    }
                });
            }
            catch (Exception ex)
            {
                isConnecting = false;
                Logger.LogError("Erro ao configurar cliente WebSocket: " + ex.Message);
            }
        }

        private async Task SendWebSocketMessage(string message)
        {
            // Messages are dropped, not queued, while the socket is not open.
            if (wsClient == null || wsClient.State != WebSocketState.Open) return;

            await sendSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(message);
                // Using cts.Token lets Disconnect abort a send that is still pending.
                await wsClient.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, cts.Token).ConfigureAwait(false);
            }
            finally
            {
                sendSemaphore.Release();
            }
        }

        private async Task ReceiveLoop()
        {
            // A message longer than 8192 bytes arrives in several chunks; each chunk is decoded
            // and appended until EndOfMessage, then the whole text is queued.
            byte[] buffer = new byte[8192];
            StringBuilder messageBuilder = new StringBuilder();

            try
            {
                while (wsClient != null && wsClient.State == WebSocketState.Open && !cts.IsCancellationRequested)
                {
                    messageBuilder.Clear();
                    WebSocketReceiveResult result;

                    do
                    {
                        result = await wsClient.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Answers the server's close frame; CancellationToken.None keeps cts
                            // from cutting the reply short.
                            await wsClient.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed by remote", CancellationToken.None).ConfigureAwait(false);
                            Logger.LogInfo("Conexão WebSocket fechada pelo servidor/WAF.");
                            disconnectRequested = true;
                            return;
                        }
                        messageBuilder.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    } while (!result.EndOfMessage);

                    string msg = messageBuilder.ToString();
                    // Parsing waits for Update because handling a message may create or destroy
                    // Unity objects.
                    messageQueue.Enqueue(msg);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInfo("Loop de recebimento encerrado/desconectado: " + ex.Message);
                // Any failure ends the loop, including the cancellation that Disconnect triggers,
                // and requests a teardown.
                disconnectRequested = true;
            }
        }

        private void Update()
        {
            // The receive task only asks for the teardown: Disconnect destroys ghosts, which only
            // the main thread may do.
            if (disconnectRequested) Disconnect();

            // Every queued message is handled in the same frame, so a backlog never waits for
            // later frames. Messages still queued after a disconnect are dropped, so no ghost
            // comes back.
            while (messageQueue.TryDequeue(out string msg))
            {
                if (wsClient != null) HandleServerMessage(msg);
            }

            timer += Time.deltaTime;
            // The timer is reset to zero instead of reduced, so the leftover time is lost: at 30
            // fps two frames add up to about 0.067 s, giving a send every second frame, about 15
            // per second.
            if (timer >= 0.05f) // 20Hz update rate
            {
                timer = 0f;
                SendPosition();
            }
        }

        private void HandleServerMessage(string msg)
        {
            // Commands from server: "CMD|STATUS|CODE"
            if (msg.StartsWith("CMD|"))
            {
                // For example "CMD|CREATED|AB12" splits to CMD, CREATED and AB12, and AB12 becomes
                // the room code.
                string[] cmdParts = msg.Split('|');
                if (cmdParts.Length < 2) return;

                string cmdType = cmdParts[1];
                if (cmdType == "CREATED")
                {
                    roomCode = cmdParts[2];
                    Logger.LogInfo($"Sala de Multiplayer criada! Código: {roomCode}");
                }
                else if (cmdType == "JOINED")
                {
                    roomCode = cmdParts[2];
                    Logger.LogInfo($"Entrou na sala: {roomCode}");
                }
                else if (cmdType == "LEAVE")
                {
                    string targetName = cmdParts[2];
                    // LEAVE names a player by the same name used in POS messages, so that name
                    // finds the ghost to remove.
                    if (otherPlayers.TryGetValue(targetName, out GameObject go))
                    {
                        if (go != null) Destroy(go);
                        otherPlayers.Remove(targetName);
                        Logger.LogInfo($"Jogador saiu e ghost destruído: {targetName}");
                    }
                }
                else if (cmdType == "ERROR")
                {
                    Logger.LogError($"Erro reportado pelo servidor: {cmdParts[2]}");
                    // Runs on the main thread, so it can destroy ghosts at once instead of setting
                    // disconnectRequested.
                    Disconnect();
                }
                return;
            }

            // Position update from other players: "NAME|POS|X,Y,Z"
            try
            {
                string[] parts = msg.Split('|');
                if (parts.Length < 3) return;

                string playerId = parts[0];
                // The server's echo of our own position is skipped by name, so another player
                // using the same name is not shown either.
                if (playerId == configPlayerName.Value) return; // Don't render ourselves

                string type = parts[1];
                string val = parts[2];

                if (type == "POS")
                {
                    string[] pos = val.Split(',');
                    // "Player_1234|POS|1.50,0.00,-3.25" gives (1.5, 0, -3.25); the invariant
                    // culture matches how SendPosition writes numbers, and a malformed message
                    // throws and is ignored by the catch.
                    Vector3 position = new Vector3(float.Parse(pos[0], CultureInfo.InvariantCulture), float.Parse(pos[1], CultureInfo.InvariantCulture), float.Parse(pos[2], CultureInfo.InvariantCulture));
                    UpdateOtherPlayer(playerId, position);
                }
            }
            catch { }
        }

        private void UpdateOtherPlayer(string id, Vector3 position)
        {
            // A ghost is created on the first POS message from an unseen name, or again when the
            // old one was destroyed elsewhere, such as on a scene change. There is no separate
            // join command for other players.
            if (!otherPlayers.ContainsKey(id) || otherPlayers[id] == null)
            {
                // Create a blue colored primitive cube to represent other players
                GameObject ghost = GameObject.CreatePrimitive(PrimitiveType.Cube);
                ghost.name = "Ghost_" + id;
                // The cube keeps its renderer but has no collider, so it cannot push or block the
                // local player.
                Destroy(ghost.GetComponent<Collider>()); // No physical collisions
                ghost.GetComponent<Renderer>().material.color = Color.blue;
                otherPlayers[id] = ghost;
                Logger.LogInfo($"Novo jogador conectado: {id}");
            }

            // Each message moves the ghost straight to the new point, so it jumps between updates.
            otherPlayers[id].transform.position = position;
        }

        private void SendPosition()
        {
            if (wsClient == null || wsClient.State != WebSocketState.Open) return;

            try
            {
                // Looks the player up by name first and then by tag; in Unity, looking up a tag
                // that is not defined throws, which the catch swallows.
                GameObject player = GameObject.Find("Player") ?? GameObject.FindGameObjectWithTag("Player");
                if (player != null)
                {
                    Vector3 pos = player.transform.position;
                    // F2 rounds to hundredths, and the invariant culture always writes '.' as the
                    // decimal point, so the commas between x, y and z cannot be mistaken for
                    // decimal marks.
                    string msg = string.Format(CultureInfo.InvariantCulture, "{0}|POS|{1:F2},{2:F2},{3:F2}", configPlayerName.Value, pos.x, pos.y, pos.z);
                    // The send is not awaited, so exceptions from it are never seen here; the
                    // semaphore still keeps sends in order.
                    _ = SendWebSocketMessage(msg);
                }
            }
            catch { }
        }

        private void OnApplicationQuit()
        {
            // Cancels the receive task and frees the socket when the game closes.
            Disconnect();
        }
    }
}
