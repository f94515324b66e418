/*
 * Hooks platform message handling into Unity's lifecycle: Awake registers the handler and every
 * Update polls for messages, both only when MessageHandler reports support.
 */
using System.Collections;
using UnityEngine;
using Beldenix.AdRetrieveAPI;
using Beldenix.Network;
using Beldenix.Core.Native;
using System;

namespace Beldenix {

    internal class BeldenixMonoBehaviour : MonoBehaviour {

        public BeldenixMonoBehaviour() {
        }
        
        private void Awake() {
            if (MessageHandler.methodSupported() == true)
            {
                DisposableMessageHandler.registerPlatformHandler();
            }
        }
        
        private void Update() {
            if (MessageHandler.methodSupported() == true)
            {
                DisposableMessageHandler.pollMessages();
            }
        }

        internal void InvokeDelayed(Action action) {
            StartCoroutine(InvokeDelayedRoutine(action));
        }

        private IEnumerator InvokeDelayedRoutine(Action action) {
            // A zero-second wait still suspends the coroutine, so the action runs after
            // InvokeDelayed has returned rather than inside its caller.
            yield return new WaitForSecondsRealtime(0.0f);
            action();
        }
    }
}
