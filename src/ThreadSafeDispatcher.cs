using System;
using System.Collections.Concurrent;
using UnityEngine;

/// <summary>
/// Ensures actions are executed on the Unity main thread.
/// </summary>
public class ThreadSafeDispatcher : MonoBehaviour
{
    private static ThreadSafeDispatcher instance;
    private ConcurrentQueue<Action> actionQueue = new ConcurrentQueue<Action>();

    /// <summary>
    /// The persistent host object is created on first access, which must happen on the main thread
    /// because it creates a GameObject.
    /// </summary>
    public static ThreadSafeDispatcher Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject dispatcherObject = new GameObject("ThreadSafeDispatcher");
                instance = dispatcherObject.AddComponent<ThreadSafeDispatcher>();
                DontDestroyOnLoad(dispatcherObject);
            }
            return instance;
        }
    }

    /// <summary>
    /// Queues an action to be executed on the main thread.
    /// </summary>
    public void Enqueue(Action action)
    {
        actionQueue.Enqueue(action);
    }

    void Update()
    {
        // Drains everything queued so far; an action that throws leaves the rest for the next
        // Update.
        while (actionQueue.TryDequeue(out Action action))
        {
            action?.Invoke();
        }
    }
}
