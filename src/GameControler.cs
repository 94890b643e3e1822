/*
 * Drives the Game scene over the connection Client opened. On Start it checks that the stream
 * exists, otherwise returning to MainMenu, and sends op 2 to request a seat. Each frame it polls
 * the shared stream without blocking, buffers the UTF-8 text and handles every complete
 * newline-terminated line as a JSON position message. Each Steam ID gets one instance of
 * playerPrefab, spawned at its first position and moved on later ones. A closed connection or a
 * read error stops polling and loads MainMenu.
 */
using UnityEngine;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using System.Collections.Generic;

public class GameControler : MonoBehaviour
{
    public GameObject playerPrefab;
    private Dictionary<ulong, GameObject> spawnedPlayers = new Dictionary<ulong, GameObject>();
    private string accumulatedData = "";
    private bool isConnected = true;




    [System.Serializable]
    public class Message
    {
        public int op { get; set; }
        public PositionData Data { get; set; } // Expects nested JSON object
        public ulong SteamId { get; set; } // Optional
        public bool successful { get; set; } // Optional
    }

    [System.Serializable]
    public class PositionData
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }


    async void Start()
    {
        // Without the persistent connection there is nothing to read or write, so the scene is
        // left before any network work.
        if (Client.Instance == null || Client.Instance.Stream == null)
        {
            Debug.LogError("UnityClient not found or not connected. Returning to Main Menu.");
            SceneManager.LoadScene("MainMenu");
            return;
        }

        await SendInitialMessageToServer();
    }

    async Task SendInitialMessageToServer()
    {

        // Reuses Client.Message so the server sees op 2 with successful true, which makes it
        // assign this player a seat and broadcast that position to every authenticated client.
        var message = new Client.Message { op = 2, successful = true };
        string jsonString = JsonConvert.SerializeObject(message);

        byte[] messageBytes = Encoding.UTF8.GetBytes(jsonString);

        try
        {
            await Client.Instance.Stream.WriteAsync(messageBytes, 0, messageBytes.Length);
            Debug.Log("Initial message sent successfully.");
        }
        catch (Exception ex)
        {
            Debug.LogError("Failed to send message: " + ex.Message);
        }
    }

    void Update()
    {
        if (isConnected)
        {
            ListenForUpdates();
        }
    }



    void ListenForUpdates()
    {
        NetworkStream stream = Client.Instance.Stream;
        byte[] buffer = new byte[1024];

        try
        {
            // Checking DataAvailable keeps the read from blocking the frame, because a read only
            // happens when bytes are already waiting.
            if (stream.DataAvailable)
            {
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                // A read of zero bytes means the server closed the connection, so polling stops
                // and the menu is loaded.
                if (bytesRead == 0)
                {
                    Debug.Log("Disconnected from server.");
                    isConnected = false;
                    SceneManager.LoadScene("MainMenu");
                    return;
                }

                // Append received data
                accumulatedData += Encoding.UTF8.GetString(buffer, 0, bytesRead);

                // Split by newline characters
                string[] messages = accumulatedData.Split('\n');

                // Process all complete messages except the last one (which might be incomplete)
                accumulatedData = messages[messages.Length - 1]; // Keep last (possibly incomplete) message

                // Example: accumulated text "A\nB\nC" splits into A, B and C; A and B are
                // processed and C is kept for the next frame, while text ending in a newline
                // leaves an empty remainder.
                foreach (var message in messages[..^1]) // Process all but the last one
                {
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        ProcessServerMessage(message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Error receiving server update: " + ex.Message);
            isConnected = false;
            SceneManager.LoadScene("MainMenu");
        }
    }









    void ProcessServerMessage(string jsonMessage)
    {
        try
        {
            var serverMessage = JsonConvert.DeserializeObject<GameControler.Message>(jsonMessage);

            // A line without a Data object leaves Data null and is ignored, and a line that is not
            // valid JSON is logged and skipped without stopping the frame.
            if (serverMessage != null && serverMessage.Data != null)
            {
                Vector3 newPosition = new Vector3(serverMessage.Data.x, serverMessage.Data.y, serverMessage.Data.z);

                // The first position seen for a Steam ID spawns a player, and later ones move that
                // same object.
                if (!spawnedPlayers.ContainsKey(serverMessage.SteamId))
                {
                    SpawnPlayer(serverMessage.SteamId, newPosition);
                }
                else
                {
                    MovePlayer(serverMessage.SteamId, newPosition);
                }
            }
        }
        catch (JsonException jsonEx)
        {
            Debug.LogError("JSON Deserialization Error: " + jsonEx.Message);
        }
    }








    void SpawnPlayer(UInt64 steamId, Vector3 position)
    {
        GameObject newPlayer = Instantiate(playerPrefab, position, Quaternion.identity);
        newPlayer.name = $"Player_{steamId}";
        spawnedPlayers.Add(steamId, newPlayer);
        Debug.Log($"Spawned player {steamId} at {position}");
    }

    void MovePlayer(UInt64 steamId, Vector3 newPosition)
    {
        if (spawnedPlayers.TryGetValue(steamId, out GameObject player))
        {
            player.transform.position = newPosition;
            Debug.Log($"Moved player {steamId} to {newPosition}");
        }
        else
        {
            Debug.LogWarning($"Player {steamId} not found! Spawning new player.");
            SpawnPlayer(steamId, newPosition);
        }
    }
}
