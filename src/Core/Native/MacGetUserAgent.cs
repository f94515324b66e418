using System;

namespace Beldenix.Core.Native
{
    /// <summary>
    /// macOS implementation of the userAgent request method
    /// </summary>
    internal class MacGetUserAgent
    {
        /// <summary>
        /// Request the UserAgent from the macOS plugin
        /// </summary>
        /// <param name="callback">Callback to call when the userAgent is retrieved</param>
        /// <returns>Returns true if the request was acted upon, false while no macOS plugin is set</returns>
        public static bool requestUserAgent(Action<string, string> callback)
        {
            if (MessageHandler.s_macNativeInterface == null)
            {
                // Without the plugin (setCallback_Mac not called) there is nobody to ask, and the
                // callback is never called.
                return false;
            }
            // The plugin picks the handler id; its reply waits in the queue until pollMessages,
            // so registering after the call still finds it.
            int handlerId = MessageHandler.s_macNativeInterface.UserAgent_request();
            DisposableMessageHandler.RegisterReusableCallback("UserAgent", handlerId, new UserAgentRetriever(callback));
            return true;
        }

        /// <summary>
        /// Container for the callback that will be called when the plugin answers
        /// </summary>
        class UserAgentRetriever : INativeMessageHandler
        {
            private Action<string, string> callback;

            public UserAgentRetriever(Action<string, string> callback)
            {
                this.callback = callback;
            }

            /// <summary>
            /// Call the callback and unregister this callback
            /// </summary>
            /// <param name="message">The userAgent received from the plugin</param>
            public void HandleNativeMessage(string message)
            {
                // The error text is set only when the user agent is null.
                callback(message, message == null ? "Unable to retrieve UserAgent" : null);
                DisposableMessageHandler.UnregisterReusableCallback(this);
            }
        }
    }
}
