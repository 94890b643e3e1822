/*
 * Runs the dedicated game server. Start signs a Steam game server in anonymously and accepts TCP
 * clients on port 5555 on a background task, with one task per client. A client's first message
 * must carry its Steam auth ticket. The client then waits in pendingClients until Steam's
 * response, delivered through callbacks pumped every 0.1 s, moves it into authenticatedClients and
 * sends it op 2 with successful. After that, an op 2 successful message from the client assigns it
 * the first free seat and broadcasts that position to every authenticated client, and
 * disconnection releases the seat and the Steam session.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using System.Runtime.InteropServices;
using Steamworks;
using Newtonsoft.Json;

public class Server : MonoBehaviour
{
    private SteamServer server;
    private IPAddress localaddr;

    public class Message
    {
        public int op { get; set; }
        public byte[] Data { get; set; }
        public UInt64 SteamId { get; set; }

        public bool successful { get; set; }
    }


    private TcpListener socketListen;

    /// <summary>
    /// Six fixed seats, handed out in list order; SteamServer.MaxPlayers below is set to the same
    /// count.
    /// </summary>
    private List<Vector3> chairPositions = new List<Vector3>
    {
            new Vector3(552, 100, 43),
            new Vector3(407, 100, 121),
            new Vector3(407, 100, 289),
            new Vector3(553, 100, 374),
            new Vector3(692, 100, 0),
            new Vector3(692, 100, 121)
        };

    private Dictionary<SteamId, Vector3> playerPositions = new Dictionary<SteamId, Vector3>();
    private List<TcpClient> connectedClients = new List<TcpClient>();
    /// <summary>
    /// A client sits here, keyed by the Steam ID it sent, from its op 1 message until the Steam
    /// auth response arrives; OnAuthResponse then moves it into authenticatedClients, which gates
    /// every later message and the broadcast list.
    /// </summary>
    private ConcurrentDictionary<SteamId, TcpClient> pendingClients = new ConcurrentDictionary<SteamId, TcpClient>();
    private ConcurrentDictionary<TcpClient, SteamId> authenticatedClients = new ConcurrentDictionary<TcpClient, SteamId>();

    public Server()
    {
        server = new SteamServer();
        localaddr = IPAddress.Any;

    }
    void Start()
    {


        // Initialize Steam Server

        var serverInit = new SteamServerInit { DedicatedServer = true };

        SteamServer.Init((AppId)480, serverInit, true);

        // The auth handler only fires when RunSteamCallbacks pumps SteamServer.RunCallbacks,
        // scheduled every 0.1 s below, so a reply to a client waits for the next pump.
        SteamServer.OnValidateAuthTicketResponse += OnAuthResponse;
        SteamServer.LogOnAnonymous();
        SteamServer.MaxPlayers = 6;

        socketListen = new TcpListener(localaddr, 5555);
        socketListen.Start();

        Debug.Log("Server Initialiezed 200");

        // Start a repeating function inside Unity to handle Steam callbacks
        InvokeRepeating(nameof(RunSteamCallbacks), 0f, 0.1f);

        // Run asynchronous client handling
        Task.Run(async () => await AcceptClients());
    }

    private async Task AcceptClients()
    {
        // Each accepted client gets its own task, so a silent client does not hold up later
        // connections; the loop runs as long as the listener socket is bound.
        while (socketListen.Server.IsBound)
        {
            try
            {
                TcpClient client = await socketListen.AcceptTcpClientAsync();
                Debug.Log("Client connected!");

                lock (connectedClients) connectedClients.Add(client);

                _ = Task.Run(() => HandleClient(client));
            }
            catch (Exception ex)
            {
                Debug.LogError("Error accepting client: " + ex.Message);
            }
        }
    }

    private async Task HandleClient(TcpClient client)
    {
        var stream = client.GetStream();
        byte[] buffer = new byte[1024]; // Ensure this buffer size is adequate for your messages

        Message intialMessage = null;
        try
        {
            int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
            string jsonMessage = Encoding.UTF8.GetString(buffer, 0, bytesRead);

            intialMessage = JsonConvert.DeserializeObject<Message>(jsonMessage);


            // The first message must be op 1 with the ticket bytes and the Steam ID; Steam checks
            // the pair asynchronously and answers through OnAuthResponse.
            if (intialMessage.op == 1)
            {
                Debug.Log("Client Connected And Request Auth");
                pendingClients.TryAdd(intialMessage.SteamId, client);
                SteamServer.BeginAuthSession(intialMessage.Data, intialMessage.SteamId);

            }
            else
            {
                //client exited because never authenticated
                stream.Close();
                client.Close();
                lock (connectedClients) connectedClients.Remove(client);
                SteamServer.EndSession(intialMessage.SteamId);
                Debug.Log("Connection closed. Because inital message wasnt auth");

            }

            // Continuously listen for incoming messages from this client
            while (client.Connected)
            {
                bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                jsonMessage = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                // Check if the stream has been closed or if the client has disconnected

                if (bytesRead == 0)
                {
                    Debug.Log("Client disconnected gracefully.");
                    break; // Exit the loop listening to this client
                }
                // Until OnAuthResponse marks this connection as authenticated, anything it sends
                // is read and dropped.
                if (!authenticatedClients.ContainsKey(client)) continue;






                try
                {


                    Message message = JsonConvert.DeserializeObject<Message>(jsonMessage);



                    if (message.op == 2)
                    {

                        if (message.successful)
                        {

                            Debug.Log("Sending Position");


                            // The player's current seat still counts as taken while the next one
                            // is chosen, so a second op 2 from the same player moves it to the
                            // next free seat and frees the old one.
                            Vector3 NewPosition = GetNextAvailablePosition();
                            playerPositions[intialMessage.SteamId] = NewPosition;

                            BroadcastPlayerPosition(intialMessage.SteamId, NewPosition);

                        }


                    }

                    // Every processed message gets this plain-text acknowledgement, including op
                    // values the server does not act on.
                    byte[] response = Encoding.UTF8.GetBytes("Message received\n");
                    await stream.WriteAsync(response, 0, response.Length);
                }
                catch (Exception ex)
                {
                    Debug.LogError("Error in client communication: " + ex.Message);
                    break; // Exit the loop
                }




            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Error in client communication: " + ex.Message);
        }
        finally
        {
            // Close the client connection only when really done
            stream.Close();
            client.Close();
            lock (connectedClients) connectedClients.Remove(client);
            // Only a connection that passed authentication has a Steam session and a seat to
            // release, and TryRemove tells the two cases apart.
            if (authenticatedClients.TryRemove(client, out _))
            {
                SteamServer.EndSession(intialMessage.SteamId);
                playerPositions.Remove(intialMessage.SteamId);
            }
            Debug.Log("Connection closed.");
        }
    }


    void OnAuthResponse(SteamId clientSteamId, SteamId ownerSteamId, AuthResponse response)
    {
        // Responses for Steam IDs with no pending connection are ignored, and the removal lets
        // each pending entry be answered at most once.
        if (!pendingClients.TryRemove(clientSteamId, out TcpClient client)) return;
        if (response == AuthResponse.OK)
        {
            Debug.Log($"Authentication successful for SteamID: {clientSteamId}");





            Message resp = new Message { op = 2, successful = true };
            // The connection is marked authenticated before the reply is written, so the client's
            // next message is accepted; a failed write undoes the mark.
            authenticatedClients[client] = clientSteamId;




            string jsonMessage = JsonConvert.SerializeObject(resp) + "\n";
            byte[] buffer = Encoding.UTF8.GetBytes(jsonMessage);


            try
            {
                NetworkStream stream = client.GetStream();
                stream.Write(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                authenticatedClients.TryRemove(client, out _);
                Debug.LogError("Error sending player position: " + ex.Message);
            }

        }
        else
        {
            Debug.LogError($"Authentication failed for SteamID: {clientSteamId}. Response: {response}");
            client.Close();
        }
    }

    /// <summary>
    /// Example: with the first two seats taken it returns (407, 100, 289), and with all six taken
    /// every further player gets (0, 0, 10).
    /// </summary>
    private Vector3 GetNextAvailablePosition()
    {
        foreach (var pos in chairPositions)
        {
            // Check if the position is free
            if (!playerPositions.ContainsValue(pos))
            {
                return pos; // Return this available position
            }
        }

        return new Vector3(0,0,10); // Default or overflow position
    }


    /// <summary>
    /// Sends one newline-terminated JSON line to every authenticated client, including the one the
    /// position belongs to; the game scene splits its input on that newline. A failed write to one
    /// client is logged and the others still receive the line.
    /// </summary>
    private void BroadcastPlayerPosition(SteamId steamId, Vector3 position)
    {
        var message = new
        {
            op = 2,
            SteamID = steamId.Value,
            Data = new { x = position.x, y = position.y, z = position.z },
            successful = true
        };

        string jsonMessage = JsonConvert.SerializeObject(message) + "\n"; // Append newline
        byte[] buffer = Encoding.UTF8.GetBytes(jsonMessage);

        foreach (var client in authenticatedClients.Keys)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                stream.Write(buffer, 0, buffer.Length);

                stream.Flush(); // Ensure data is sent immediately
            }
            catch (Exception ex)
            {
                Debug.LogError("Error sending player position: " + ex.Message);
            }
        }
    }


    private void RunSteamCallbacks()
    {
        SteamServer.RunCallbacks();
    }

    /// <summary>
    /// Shuts Steam down first, then stops accepting and closes every connection still in the list.
    /// </summary>
    void OnDestroy()
    {
        SteamServer.Shutdown();
        socketListen?.Stop();
        lock (connectedClients) connectedClients.ForEach(client => client.Close());
    }


}
