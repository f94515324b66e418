/*
 * Runs a callback after a delay measured in real time, by starting a coroutine on a DelayedCall
 * component. That component is added to the SDK's game object the first time it is needed and
 * reused after that. Callers therefore need no MonoBehaviour of their own.
 */
using System;

using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Beldenix
{
    internal class DelayedCall : MonoBehaviour
    {
        private static DelayedCall instance = null;

        private static DelayedCall Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = BeldenixSDK.Instance.gameObject.AddComponent<DelayedCall>();
                }
                return instance;
            }
        }

        internal static void Schedule(float delay, Action callback)
        {
            DelayedCall.Instance.StartCoroutine(DelayedCall.Instance.WaitAndInvoke(delay, callback));
        }

        System.Collections.IEnumerator WaitAndInvoke(float delay, Action callback)
        {
            // Real-time waiting ignores Time.timeScale, so the callback still fires while the game
            // is paused at scale 0.
            yield return new WaitForSecondsRealtime(delay);
            if (callback != null)
            {
                callback();
            }
        }
    }
}
