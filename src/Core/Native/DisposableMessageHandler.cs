using System.Collections.Generic;
using UnityEngine;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// Singleton class for handling messages coming from native code
	/// </summary>
	internal abstract class DisposableMessageHandler {
		/// <summary>
		/// Keyed by getId(type, id). Each key holds at most one callback, and a callback stays
		/// until it unregisters itself.
		/// </summary>
		private Dictionary<string,INativeMessageHandler> reusableCallbacks;

		/// <summary>
		/// A struct to store a native message, in order to pass it onto Unity
		/// </summary>
		internal struct HandlerMessage {
			public string handlerType;
			public int handlerId;
			public string message;

			public HandlerMessage (string handlerType, int handlerId, string message) {
				this.handlerType = handlerType;
				this.handlerId = handlerId;
				this.message = message;
			}
		}

		private static Queue<HandlerMessage> handlerMessages;

		/// <summary>
		/// The native message callback's signature; a generic delegate such as Action cannot be
		/// marshaled to a function pointer
		/// </summary>
		internal delegate void NativeMessageCallback (string handlerType, int handlerId, string message);

		/// <summary>
		/// The delegate whose function pointer the plugins keep, held here so it is never collected
		/// </summary>
		internal static readonly NativeMessageCallback s_dispatchMessage = DispatchMessage;

		/// <summary>
		/// Constructor
		/// </summary>
		public DisposableMessageHandler ()
		{
			reusableCallbacks = new Dictionary<string, INativeMessageHandler> ();
			// The queue is static but only created here, so the singleton must exist before
			// DispatchMessage or pollMessages run.
			handlerMessages = new Queue<HandlerMessage> ();
		}

		/// <summary>
		/// Register the message handler capability of this plugin
		/// </summary>
		abstract public void Register ();

		/// <summary>
		/// Register the message handler of the current platform
		/// </summary>
		public static void registerPlatformHandler ()
		{
			// Subclasses may depend on a native interface being set through MessageHandler before
			// this call.
			_m.Register ();
		}

		/// <summary>
		/// Factory method used to get an instance of this class
		/// </summary>
		/// <returns>A new OS specific instance of this class</returns>
		private static DisposableMessageHandler factory ()
		{
			switch (Application.platform) {
			case RuntimePlatform.IPhonePlayer:
				return new IosMessageDispatcher ();
            case RuntimePlatform.Android:
                return new AndroidMessageHandler ();
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    return new MacMessageHandler ();
                default:
                    // This runs from the static initializer of _m, so on any other platform the
                    // first use of this type throws a TypeInitializationException.
                    throw new System.NotImplementedException ();
            }
        }

        /// <summary>
        /// Register a single message callback
        /// </summary>
        /// <param name="callback">Callback to call when a message for the given handler type/id is received</param>
        public static void RegisterReusableCallback (string handlerType, int handlerId, INativeMessageHandler callback)
        {
            // Dictionary.Add throws if this type and id are already registered.
            _m.reusableCallbacks.Add (getId (handlerType, handlerId), callback);
        }

        /// <summary>
        /// Unregister a callback
        /// </summary>
        /// <param name="callback">Callback to unregister</param>
        public static void UnregisterReusableCallback (INativeMessageHandler callback)
        {
            string key = null;
            // Matches by reference and removes only the first entry found. It can be called from
            // HandleNativeMessage, because pollMessages does not enumerate the dictionary.
            foreach (KeyValuePair<string,INativeMessageHandler> dictionaryEntry in _m.reusableCallbacks)
            {
                if (dictionaryEntry.Value == callback)
                {
                    key = dictionaryEntry.Key;
                    break;
                }
            }
            if (key != null) {
                _m.reusableCallbacks.Remove (key);
            }
        }

		/// <summary>
		/// Returns a unique String id built by concatenating the two parameters. Used internally
		/// to identify messages and callbacks.
		/// </summary>
		/// <returns>Unique String id</returns>
		/// <param name="type">Type.</param>
		/// <param name="uniqueId">Unique identifier.</param>
		private static string getId (string type, int uniqueId)
		{
			// For example, ("UserAgent", 3) gives "UserAgent$3".
			return type + "$" + uniqueId;
		}

		/// <summary>
		/// Receive a native message from the OS. The message is handled asynchronously.
		/// </summary>
		/// <param name="handlerType">Type of message - used to identify the callback to call</param>
		/// <param name="handlerId">When the message has multiple callbacks, this is used to specify precisely which callback to call</param>
		/// <param name="message">The message to pass</param>
		[AOT.MonoPInvokeCallback(typeof(NativeMessageCallback))]
		public static void DispatchMessage (string handlerType, int handlerId, string message)
		{
			// Only queues the message; callbacks run later on whichever thread calls pollMessages.
			lock (handlerMessages)
			{
				handlerMessages.Enqueue(new HandlerMessage (handlerType, handlerId, message));
			}
		}

		/// <summary>
		/// Receive all messages that have been registered into the queue, and send the messages on
		/// to their respective destinations
		/// </summary>
		public static void pollMessages()
		{
			while (true)
			{
				HandlerMessage message;
				// The native thread enqueues while this runs; the callbacks run outside the lock.
				lock (handlerMessages)
				{
					if (handlerMessages.Count == 0)
					{
						break;
					}
					message = handlerMessages.Dequeue ();
				}
				// With remoteDebug off, RemoteDebug messages take the normal lookup and are
				// dropped unless a callback is registered under that key.
				if (remoteDebug && message.handlerType == "RemoteDebug") {
					if (RemoteDebugEvent != null)
					{
						RemoteDebugEvent (message.handlerId, message.message);
					}
				}
				else
				{
					string key = getId (message.handlerType, message.handlerId);
					// Messages with no registered callback are discarded.
					if (_m.reusableCallbacks.ContainsKey(key)) 
					{
						_m.reusableCallbacks[key].HandleNativeMessage (message.message);
					}
				}
			}
		}

		// Define the singleton's accessor
		private static DisposableMessageHandler _m = factory ();

        /// <summary>
        /// Event which receives remote debug messages sent from the native code
        /// </summary>
        internal static event System.Action<int,string> RemoteDebugEvent;

        /// <summary>
        /// Whether to listen in on and send remote debug logs to unity (off by default because there are always some remote
        /// debug messages being transmitted from telephony / network related services)
        /// </summary>
        internal static bool remoteDebug = false;
	}
}
