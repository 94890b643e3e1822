/*
 * Opens a TCP connection to the server on Start and keeps it alive across scene loads as a single
 * persistent instance. It first sends the Steam auth ticket and Steam ID as a JSON op 1 message.
 * It then waits for one reply and loads the Game scene when that reply is op 2 with successful
 * set. The stream is exposed through Stream so the game scene keeps using the same connection, and
 * both are closed on quit.
 */
using System.Net.Sockets;
using Steamworks;
using UnityEngine;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;
using System.Text;
using System;

public class Client : MonoBehaviour
{
    public string serverIP = "127.0.0.1";
    public int serverPort = 5555;
    private TcpClient socketConnection;
    private NetworkStream stream;

    public static Client Instance { get; private set; }

    /// <summary>
    /// Only the first instance survives; any later copy destroys its own object, so Instance and
    /// the socket stay unique.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
    }




    void Start()
    {
        ConnectToServer();
    }

    async void ConnectToServer()
    {
        try
        {
            socketConnection = new TcpClient(serverIP, serverPort);
            stream = socketConnection.GetStream();
            Debug.Log("Connected to server.");


            var ticket = SteamUser.GetAuthSessionTicket();
            if (ticket != null)
            {
                var steamId = SteamClient.SteamId;
                byte[] ticketData = ticket.Data;


                // Newtonsoft writes the ticket bytes as a base64 string, which the server's
                // Message reads back into a byte array; op 1 is the only opening op the server
                // accepts.
                Message message = new Message { op = 1, Data = ticketData, SteamId = steamId.Value };
                string jsonString = JsonConvert.SerializeObject(message);
                byte[] messageBytes = Encoding.UTF8.GetBytes(jsonString);


                await stream.WriteAsync(messageBytes, 0, messageBytes.Length);
                Debug.Log("Sent auth ticket and Steam ID to server.");
            }

            // Runs even when no ticket was obtained, so the client still waits for a reply that
            // the server only sends after a successful authentication.
            HandleClient(socketConnection);
        }
        catch (Exception e)
        {
            Debug.LogError("Error connecting to server: " + e);
        }
    }

    void Update()
    {
        if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Space))
        {

            Message message = new Message { op = 2 };
            SendMessageToServer(message);

        }
    }

    private async void HandleClient(TcpClient client)
    {
        var stream = client.GetStream();
        byte[] buffer = new byte[1024]; // Ensure this buffer size is adequate for your messages

        try
        {
            // A single read is taken as the whole reply; the server ends it with a newline, which
            // the JSON parser accepts as trailing whitespace.
            int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
            string jsonMessage = Encoding.UTF8.GetString(buffer, 0, bytesRead);


            Message intialMessage = JsonConvert.DeserializeObject<Message>(jsonMessage);

            if (intialMessage.op == 2)
            {

                if (intialMessage.successful) { 

                    SceneManager.LoadScene("Game");

                }

            }

        }
        catch (Exception ex)
        {
            Debug.LogError("Error in client communication: " + ex.Message);
        }
    }

    public class Message
    {
        public int op { get; set; }
        public byte[] Data { get; set; }
        public UInt64 SteamId { get; set; }

        public bool successful { get; set; }
    }


    private void SendMessageToServer(Message message)
    {
        if (socketConnection == null || !socketConnection.Connected)
        {
            Debug.LogError("Socket is not connected.");
            return;
        }

        try
        {
            string jsonString = JsonConvert.SerializeObject(message);
            byte[] messageBytes = Encoding.UTF8.GetBytes(jsonString);
            stream.Write(messageBytes, 0, messageBytes.Length);
            // Ensure the data is flushed from the stream


            stream.Flush();

            Debug.Log("Message sent: " + jsonString);
        }
        catch (Exception e)
        {
            Debug.LogError("Error sending message: " + e.Message);
        }
    }

    private void OnApplicationQuit()
    {
        stream?.Close();
        socketConnection?.Close();
    }

    public NetworkStream Stream => stream;
}
