// A plain stand-in for Steam sign-in, a service that is not rebuilt here: only the members that src/ calls.
// A ticket's Data is the 8 bytes of the SteamId it was issued to; the game server checks that it names the SteamId sent with it.
using System;
using System.Collections.Concurrent;

namespace Steamworks
{
    public struct AppId
    {
        public uint Value;

        public static implicit operator AppId(uint value) => new AppId { Value = value };
    }

    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public enum AuthResponse { OK, AuthTicketInvalid }

    public class AuthTicket
    {
        public byte[] Data;
    }

    public class SteamServerInit
    {
        public bool DedicatedServer;
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static string Name => Environment.UserName;
        // One player a running process.
        public static SteamId SteamId => 76561197960265728UL + (ulong)Environment.ProcessId;

        public static void Init(uint appid, bool asyncCallbacks = true) => IsValid = true;
        public static void RunCallbacks() { }
        public static void Shutdown() => IsValid = false;
    }

    public static class SteamUser
    {
        public static AuthTicket GetAuthSessionTicket() =>
            SteamClient.IsValid ? new AuthTicket { Data = BitConverter.GetBytes(SteamClient.SteamId.Value) } : null;
    }

    public class SteamServer
    {
        static readonly ConcurrentQueue<(SteamId steamId, AuthResponse response)> results = new();

        public static event Action<SteamId, SteamId, AuthResponse> OnValidateAuthTicketResponse;
        public static int MaxPlayers { get; set; }

        public static void Init(AppId appid, SteamServerInit init, bool asyncCallbacks = true) { }
        public static void LogOnAnonymous() { }
        public static void EndSession(SteamId steamid) { }
        public static void Shutdown() { }

        // The answer comes with the next RunCallbacks.
        public static void BeginAuthSession(byte[] data, SteamId steamid)
        {
            bool named = data?.Length == 8 && BitConverter.ToUInt64(data) == steamid.Value;
            results.Enqueue((steamid, named ? AuthResponse.OK : AuthResponse.AuthTicketInvalid));
        }

        public static void RunCallbacks()
        {
            while (results.TryDequeue(out var result))
            {
                OnValidateAuthTicketResponse?.Invoke(result.steamId, result.steamId, result.response);
            }
        }
    }
}
