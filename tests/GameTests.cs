/*
 * Drives the client, the server and the scenes from example/ end to end, running frames itself
 * through Until and checking the captured console text with Logged. The static constructor routes
 * console output into one buffer and starts the shared Server. The instance constructor runs
 * before every test: it empties that buffer, closes any client connection and waits until
 * "Connection closed." is logged, then rebuilds the scene list so that a test may swap in its own
 * builders. Extra players are raw TCP sockets on the loopback address, sending JSON messages whose
 * tickets pass or fail the Steam stub's check.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The frame loop is static, so each test runs in it beside one Server that the whole run shares,
// with the scenes that example/ registers; each test starts with the server alone in the scene.
public class GameTests
{
    /// <summary>
    /// One buffer takes all console output, the server's socket threads included; Logged and the
    /// constructor lock the synchronized writer, which takes the same lock for its writes, so reads
    /// and clears never interleave with a write.
    /// </summary>
    static readonly StringWriter log = new StringWriter();
    static readonly TextWriter console = TextWriter.Synchronized(log);
    /// <summary>
    /// Built once for the whole run; DontDestroyOnLoad keeps it through every MainMenu load, and
    /// the constructor's sweep skips it by reference.
    /// </summary>
    static readonly GameObject server = new GameObject("Server");

    static GameTests()
    {
        Console.SetOut(console);
        Console.SetError(console);
        server.AddComponent<Server>();
        UnityEngine.Object.DontDestroyOnLoad(server);
    }

    public GameTests()
    {
        lock (console) log.GetStringBuilder().Clear();
        // The Object equality makes a destroyed Client equal null, so only a live client's stream
        // is closed here.
        NetworkStream stream = Client.Instance != null ? Client.Instance.Stream : null;
        stream?.Close();
        FrameLoop.Objects.Where(o => o != server).ToList().ForEach(UnityEngine.Object.Destroy);
        FrameLoop.Scenes.Clear();
        FrameLoop.Frame(0); // drops a scene load that a failed test left
        Program.RegisterScenes();
        // Waiting for the server to log the close keeps that disconnect out of the next test's
        // log; it runs only when a stream was open.
        if (stream != null) Until(() => Logged("Connection closed."));
    }

    // Runs frames, as the player does, until done() or ten seconds have passed.
    static bool Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(5))
        {
            // Each frame is given 1/60 s whatever the real time, and the 5 ms sleep leaves the
            // socket threads room to work.
            FrameLoop.Frame(1f / 60);
            if (done()) return true;
        }
        return false;
    }

    static bool Logged(string text, int times = 1)
    {
        // Split yields one more piece than there are matches, so times = 2 asks for at least two:
        // text logged twice gives three pieces, and 3 > 2.
        lock (console) return log.ToString().Split(text).Length > times;
    }

    static GameObject Player(ulong steamId) => FrameLoop.Objects.FirstOrDefault(o => o.name == $"Player_{steamId}");

    static GameObject Join()
    {
        SceneManager.LoadScene("MainMenu");
        Until(() => Player(SteamClient.SteamId) != null);
        return Player(SteamClient.SteamId);
    }

    static NetworkStream Connect(Server.Message first)
    {
        var stream = new TcpClient("127.0.0.1", 5555).GetStream();
        Send(stream, first);
        return stream;
    }

    static void Send(NetworkStream stream, Server.Message message) => stream.Write(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));

    // Reads, without running frames, until the text has come.
    static void Read(NetworkStream stream, string text)
    {
        var buffer = new byte[1024];
        stream.ReadTimeout = 10000;
        for (string read = ""; !read.Contains(text);)
        {
            int count = stream.Read(buffer);
            // A read of 0 bytes means the peer closed the connection before the text came, which
            // fails the test; ReadTimeout turns a silent peer into an IOException after 10 s.
            Assert.NotEqual(0, count);
            read += Encoding.UTF8.GetString(buffer, 0, count);
        }
    }

    [Fact]
    public void ClientSignsInLoadsGameAndSpawnsItsOwnPlayer()
    {
        GameObject player = Join();

        Assert.NotNull(player);
        Assert.Equal(new Vector3(552, 100, 43), player.transform.position);
        Assert.True(Logged($"Authentication successful for SteamID: {SteamClient.SteamId}"));
    }

    [Fact]
    public void SecondPlayerGetsTheNextChairAndIsSpawnedThereThenMovedWhenItAsksAgain()
    {
        Join();
        ulong other = SteamClient.SteamId + 1;
        using NetworkStream stream = Connect(new Server.Message { op = 1, Data = BitConverter.GetBytes(other), SteamId = other });
        Assert.True(Until(() => stream.DataAvailable));
        Read(stream, "\"successful\":true");

        // No frames run while the server answers twice, so both positions reach the first player in one read.
        Send(stream, new Server.Message { op = 2, successful = true });
        Read(stream, "Message received");
        Send(stream, new Server.Message { op = 2, successful = true });
        Read(stream, "Message received");
        FrameLoop.Frame(1f / 60);

        Assert.True(Logged($"Spawned player {other} at (407.00, 100.00, 121.00)"));
        Assert.Single(FrameLoop.Objects, o => o.name == $"Player_{other}");
        Assert.Equal(new Vector3(407, 100, 289), Player(other).transform.position);
    }

    [Fact]
    public void SpaceSendsAMessageWhoseReplyComesBackOnTheClientsStream()
    {
        bool inGame = false;
        // The Game builder is replaced with a flag, so reaching the game scene is all this test
        // needs and no GameControler is built.
        FrameLoop.Scenes["Game"] = () => inGame = true;
        SceneManager.LoadScene("MainMenu");
        Assert.True(Until(() => inGame));

        FrameLoop.KeyDown(KeyCode.Space);
        FrameLoop.Frame(1f / 60);

        Assert.True(Logged("Message sent: {\"op\":2,"));
        Read(Client.Instance.Stream, "Message received");
    }

    [Fact]
    public void ServerClosesAConnectionThatDoesNotSignInFirstAndRefusesATicketNamingAnotherId()
    {
        using (NetworkStream unsigned = Connect(new Server.Message { op = 2, successful = true }))
        {
            unsigned.ReadTimeout = 10000;
            Assert.Equal(0, unsigned.Read(new byte[64]));
        }

        // The forged socket asks for a chair before its answer, and another player is accepted in the same round of answers:
        // it gets neither a reply nor that acceptance, only closed.
        ulong other = SteamClient.SteamId + 3, claimed = SteamClient.SteamId + 2;
        using NetworkStream signed = Connect(new Server.Message { op = 1, Data = BitConverter.GetBytes(other), SteamId = other });
        // SpinUntil waits without running frames, so both sign-ins are queued before any frame
        // delivers their answers, which then come in one round.
        Assert.True(SpinWait.SpinUntil(() => Logged("Request Auth"), 10000));
        using NetworkStream forged = Connect(new Server.Message { op = 1, Data = BitConverter.GetBytes(claimed + 1), SteamId = claimed });
        Assert.True(SpinWait.SpinUntil(() => Logged("Request Auth", 2), 10000));
        Send(forged, new Server.Message { op = 2, successful = true });
        // The pause lets the server read the forged chair request before the frames below deliver
        // the answers.
        Thread.Sleep(100);
        Assert.True(Until(() => Logged($"Authentication failed for SteamID: {claimed}")));
        forged.ReadTimeout = 10000;
        Assert.Equal(0, forged.Read(new byte[64]));
    }

    [Fact]
    public void GameWithoutAConnectedClientGoesBackToMainMenu()
    {
        bool inMainMenu = false;
        FrameLoop.Scenes["MainMenu"] = () => inMainMenu = true;

        new GameObject("GameControler").AddComponent<GameControler>();

        Assert.True(Until(() => inMainMenu));
    }

    [Fact]
    public void MouseTurnsTheCameraWithinItsClampsAndStartLocksTheCursor()
    {
        Cursor.lockState = CursorLockMode.None;
        var camera = new GameObject("Camera").AddComponent<CameraControl>();

        // Start runs before Update on this first frame and locks the cursor; Frame clears the
        // mouse move afterwards, so each move counts once, and the larger second move stops at -10
        // and -40.
        FrameLoop.MoveMouse(50, -30);
        FrameLoop.Frame(1f / 60);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Equal(Quaternion.Euler(30, 40, 0), camera.transform.localRotation);

        FrameLoop.MoveMouse(-200, 200);
        FrameLoop.Frame(1f / 60);
        Assert.Equal(Quaternion.Euler(-10, -40, 0), camera.transform.localRotation);
    }

    [Fact]
    public void DispatcherRunsAnActionEnqueuedOnAnotherThreadAtTheNextFrameOnTheLoopsThread()
    {
        int ranOn = 0;
        ThreadSafeDispatcher dispatcher = ThreadSafeDispatcher.Instance;
        var other = new Thread(() => dispatcher.Enqueue(() => ranOn = Environment.CurrentManagedThreadId));
        other.Start();
        other.Join();
        // After Join the action is queued but has not run: only a frame runs it, on the thread
        // that calls Frame.
        Assert.Equal(0, ranOn);

        FrameLoop.Frame(1f / 60);

        Assert.Equal(Environment.CurrentManagedThreadId, ranOn);
    }
}
