/*
 * Keeps one persistent Steam client for the whole application. The first instance initializes the
 * Steam SDK in Awake and records the user's name and Steam ID. While initialized, it pumps Steam
 * callbacks every frame and shuts Steam down on quit.
 */
using UnityEngine;
using Steamworks;

public class SteamManager : MonoBehaviour
{
    public static SteamManager Instance { get; private set; }
    public static bool IsInitialized { get; private set; }

    public string SteamUsername { get; private set; }
    public ulong SteamID { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            InitializeSteam();
        }
    }

    private void InitializeSteam()
    {
        try
        {
            // If Steam was already started elsewhere, IsInitialized stays false, so this object
            // neither pumps callbacks nor shuts Steam down.
            if (SteamClient.IsValid)
            {
                Debug.LogWarning("SteamClient is already initialized!");
                return;
            }

            // Initialize Steam SDK with the AppID
            SteamClient.Init(480, true);

            // A failed initialization either throws, which is logged, or leaves the client
            // invalid, and in both cases IsInitialized stays false and the name and ID stay unset.
            if (SteamClient.IsValid)
            {
                IsInitialized = true;
                OnSteamInitialized();
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Steam Initialization failed: " + e);
        }
    }

    private void OnSteamInitialized()
    {
        // Retrieve Steam user info
        SteamUsername = SteamClient.Name;
        SteamID = (ulong)SteamClient.SteamId;

        Debug.Log($"Steam Initialized! User: {SteamUsername} (ID: {SteamID})");
    }

    private void Update()
    {
        if (IsInitialized)
        {
            SteamClient.RunCallbacks();
        }
    }

    private void OnApplicationQuit()
    {
        if (IsInitialized)
        {
            SteamClient.Shutdown();
            IsInitialized = false;
        }
    }
}
