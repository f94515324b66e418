using System;

namespace Beldenix.Core.Native
{
    /// <summary>
    /// macOS implementation of the advertising ID request
    /// </summary>
    internal class MacGetAdvertisingId
    {
        /// <summary>
        /// Request the advertising ID from the macOS plugin
        /// </summary>
        /// <param name="callback">Callback to call with (advertisingId, tracking status, error)</param>
        /// <returns>Returns true if the request was acted upon, false while no macOS plugin is set</returns>
        public static bool requestAdvertisingId(Action<string, int, string> callback)
        {
            if (MessageHandler.s_macNativeInterface == null)
            {
                // Without the plugin (setCallback_Mac not called) there is nobody to ask, and the
                // callback is never called.
                return false;
            }
            // The plugin picks the handler id; its reply waits in the queue until pollMessages,
            // so registering after the call still finds it.
            int handlerId = MessageHandler.s_macNativeInterface.AdvertisingIdentifier_request();
            DisposableMessageHandler.RegisterReusableCallback("AdvertisingIdentifier", handlerId, new AdvertisingIdRetriever(callback));
            return true;
        }

        /// <summary>
        /// Container for the callback that will be called when the plugin answers
        /// </summary>
        class AdvertisingIdRetriever : INativeMessageHandler
        {
            private Action<string, int, string> callback;

            public AdvertisingIdRetriever(Action<string, int, string> callback)
            {
                this.callback = callback;
            }

            /// <summary>
            /// Same reply format as on iOS and Android: "id$number". A wrong part count reports
            /// "Invalid Result", and an unparsable number falls back to 0.
            /// </summary>
            /// <param name="message">The reply of the plugin</param>
            public void HandleNativeMessage(string message)
            {
                var parts = message == null ? new string[0] : message.Split('$');
                if (parts.Length != 2)
                {
                    callback(null, 0, "Invalid Result");
                }
                else
                {
                    int status;
                    callback(parts[0], int.TryParse(parts[1], out status) ? status : 0, null);
                }
                DisposableMessageHandler.UnregisterReusableCallback(this);
            }
        }
    }
}
