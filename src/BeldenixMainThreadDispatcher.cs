/*
 * Lets any thread queue work: Enqueue adds an action under a static lock, and SingleFrameUpdate
 * runs every queued action in order on the calling thread while holding that lock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BeldenixMainThreadDispatcher : MonoBehaviour
{
    private static readonly Queue<Action> _executionQueue = new Queue<Action>();
    private static readonly object _lock = new object();

    public static void Enqueue(Action action)
    {
        lock (_lock)
        {
            _executionQueue.Enqueue(action);
        }
    }

    internal static void SingleFrameUpdate()
    {
        lock (_lock)
        {
            while (_executionQueue.Count > 0)
            {
                _executionQueue.Dequeue().Invoke();
            }
        }
    }

}
