using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs actions queued from any thread on the main thread, in the Update of the one Loom object
/// that Initialize creates.
/// </summary>
public class Loom : MonoBehaviour
{
    private static Loom current;
    private static readonly List<Action> queued = new List<Action>();

    public static void Initialize()
    {
        if (current == null)
        {
            current = new GameObject("Loom").AddComponent<Loom>();
            DontDestroyOnLoad(current.gameObject);
        }
    }

    public static void QueueOnMainThread(Action action)
    {
        lock (queued)
        {
            queued.Add(action);
        }
    }

    private void Update()
    {
        Action[] actions;
        lock (queued)
        {
            actions = queued.ToArray();
            queued.Clear();
        }

        foreach (var action in actions)
        {
            action();
        }
    }
}
