/*
 * Connects asynchronous Android native lookups to C# callbacks. A Request method asks the native
 * interface for a request id and registers a handler under a channel name and that id. When the
 * native side answers through the function pointer the dispatcher installed, the matching handler
 * parses the text, calls the caller's callback and unregisters itself.
 */
using System;
using Beldenix.Core;
using Beldenix.Core.Native;

namespace Beldenix.Core.Native
{
    internal class AndroidAdvertisingIdentifier
    {
        /// <summary>
        /// Always returns true; the real result arrives later through callback as (id, number,
        /// error), with error null on success.
        /// </summary>
        public static bool Request(Action<string, int, string> callback)
        {
            var requestId = MessageHandler.s_androidNativeInterface.AdvertisingIdentifier_request();
            DisposableMessageHandler.RegisterReusableCallback("AdvertisingIdentifier", requestId, new AndroidAdvertisingIdentifierHandler(callback));
            return true;
        }
    }

    internal class AndroidAdvertisingIdentifierHandler : INativeMessageHandler
    {
        private Action<string, int, string> callback;

        public AndroidAdvertisingIdentifierHandler(Action<string, int, string> callback)
        {
            this.callback = callback;
        }

        public void HandleNativeMessage(string message)
        {
            // Expects exactly one '$': "abc$1" gives id "abc" and number 1, while "abc" or "a$b$c"
            // reports "Invalid Result" with a null id and 0.
            var parts = message.Split('$');
            if (parts.Length != 2)
            {
                callback(null, 0, "Invalid Result");
            }
            else
            {
                // If the second part is not an integer, number stays 0 but the id is still passed
                // on as a success.
                int.TryParse(parts[1], out int number);
                callback(parts[0], number, null);
            }
            DisposableMessageHandler.UnregisterReusableCallback(this);
        }
    }

    internal class AndroidMessageDispatcher : DisposableMessageHandler
    {
        public override void Register()
        {
            // Gives the native side a function pointer to the shared managed dispatch delegate,
            // through which answers to pending requests come back.
            MessageHandler.s_androidNativeInterface.PluginSetMessageCallback(
                System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(
                    DisposableMessageHandler.s_dispatchMessage));
        }
    }

    internal class AndroidUserAgent
    {
        public static bool Request(Action<string, string> callback)
        {
            var requestId = MessageHandler.s_androidNativeInterface.UserAgent_request();
            DisposableMessageHandler.RegisterReusableCallback("UserAgent", requestId, new AndroidUserAgentHandler(callback));
            return true;
        }
    }

    internal class AndroidUserAgentHandler : INativeMessageHandler
    {
        private Action<string, string> callback;

        public AndroidUserAgentHandler(Action<string, string> callback)
        {
            this.callback = callback;
        }

        public void HandleNativeMessage(string message)
        {
            // The whole message is taken as the user-agent string, so the error argument is always
            // null here.
            callback(message, null);
            DisposableMessageHandler.UnregisterReusableCallback(this);
        }
    }
}
