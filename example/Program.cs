// The Unity player's part: builds the scenes, runs frames about 60 a second and turns typed lines into input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public static void Main(string[] args)
    {
        // The first argument picks the mode; with no arguments the empty string falls to the usage
        // branch and Main returns before any frame runs.
        string mode = args.Length > 0 ? args[0] : "";
        if (mode == "server")
        {
            new GameObject("Server").AddComponent<Server>();
        }
        else if (mode == "client")
        {
            // Scenes must be registered before the first frame, because LoadScene only records the
            // name and the next Frame looks it up.
            RegisterScenes();
            SceneManager.LoadScene("MainMenu");
        }
        else
        {
            Console.WriteLine("usage: example server | example client");
            return;
        }

        var lines = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so a background thread queues the lines and the loop drains
        // them between frames; the thread ends at end of input and does not keep the process
        // alive.
        new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) lines.Enqueue(line); }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            while (lines.TryDequeue(out string line))
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                switch (words.Length > 0 ? words[0] : "")
                {
                    case "space":
                        FrameLoop.KeyDown(KeyCode.Space);
                        break;
                    // A mouse line needs exactly two numbers, read with a dot as the decimal mark
                    // whatever the locale; any other word count gets the usage text.
                    case "mouse" when words.Length == 3:
                        FrameLoop.MoveMouse(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                        break;
                    case "scene":
                        foreach (GameObject o in FrameLoop.Objects)
                        {
                            Console.WriteLine($"{o.name} position {o.transform.position} rotation {o.transform.localRotation.eulerAngles}");
                        }
                        break;
                    case "quit":
                        FrameLoop.Quit();
                        // Quit has already sent OnApplicationQuit and destroyed every object, so
                        // no further frame runs.
                        return;
                    default:
                        Console.WriteLine("type: space | mouse DX DY | scene | quit");
                        break;
                }
            }
            // Each frame gets the real time since the previous one, so about 20 ms of work plus
            // the 15 ms sleep passes 0.035; the first frame counts from the stopwatch start.
            double now = clock.Elapsed.TotalSeconds;
            FrameLoop.Frame((float)(now - last));
            last = now;
            Thread.Sleep(15);
        }
    }

    // The two scenes that the code loads.
    public static void RegisterScenes()
    {
        FrameLoop.Scenes["MainMenu"] = () =>
        {
            new GameObject("SteamManager").AddComponent<SteamManager>();
            new GameObject("Client").AddComponent<Client>();
        };
        FrameLoop.Scenes["Game"] = () =>
        {
            // AddComponent runs Awake before playerPrefab is assigned, so the prefab is there only
            // from Start on, and it is a bare object with no components.
            new GameObject("GameControler").AddComponent<GameControler>().playerPrefab = new GameObject("playerPrefab");
            new GameObject("Camera").AddComponent<CameraControl>();
        };
    }
}
