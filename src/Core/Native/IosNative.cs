/*
 * Wraps the iOS native interface for URL presentation, identifiers, audio volume, ad-network ids
 * and consent data. The advertising-id and user-agent lookups are asynchronous: the native call
 * returns a request id, a handler is registered under a channel name and that id, and when the
 * answer reaches the shared dispatch delegate the handler parses it, calls back and unregisters
 * itself. The other calls return at once; those that yield strings convert a native ANSI string
 * pointer into a managed string.
 */
using System;
using Beldenix.Core;
using Beldenix.Core.Native;
using UnityEngine;

namespace Beldenix.Core.Native
{
    internal class IosAdPresenter
    {
        /// <summary>
        /// Requests that the web platform present the supplied URL. This is designed to be a generic way to request
        /// that internal and external destinations are opened by the application (e.g. appstore://foo, http://example.com, etc.).
        /// </summary>
        /// <param name="urlString"></param>
        /// <param name="originalString"></param>
        public static void PresentUrl(string urlString, string originalString)
        {
            MessageHandler.s_iosNativeInterface.AdPresenter_presentURL(urlString, originalString);
        }
    }

    internal class IosAdvertisingIdentifier
    {
        /// <summary>
        /// Initiates a request for the advertising ID.
        /// </summary>
        public static bool Request(bool canRequest, Action<string, int, string> callback)
        {
            // canRequest is passed straight to the native side; the method always returns true and
            // the outcome arrives later as (id, number, error).
            var requestId = MessageHandler.s_iosNativeInterface.AdvertisingIdentifier_request(canRequest);
            DisposableMessageHandler.RegisterReusableCallback("AdvertisingIdentifier", requestId, new IosAdvertisingIdentifierHandler(callback));
            return true;
        }
    }

    internal class IosAdvertisingIdentifierHandler : INativeMessageHandler
    {
        private Action<string, int, string> callback;

        public IosAdvertisingIdentifierHandler(Action<string, int, string> callback)
        {
            this.callback = callback;
        }

        public void HandleNativeMessage(string message)
        {
            // An answer such as "abc$2" yields id "abc" and number 2; any other count of
            // '$'-separated parts yields a null id, 0 and "Invalid Result".
            var parts = message.Split('$');
            if (parts.Length != 2)
            {
                callback(null, 0, "Invalid Result");
            }
            else
            {
                // A non-numeric second part leaves number at 0, and the id is still reported with
                // a null error.
                int.TryParse(parts[1], out int number);
                callback(parts[0], number, null);
            }
            DisposableMessageHandler.UnregisterReusableCallback(this);
        }
    }

    internal class IosAudio
    {
        public static float RequestAudioVolume()
        {
            return MessageHandler.s_iosNativeInterface.Audio_requestAudioVolume();
        }
    }

    internal class IosMessageDispatcher : DisposableMessageHandler
    {
        public override void Register()
        {
            // Installs the dispatch delegate's function pointer as the native message callback;
            // answers to pending iOS requests arrive through it.
            MessageHandler.s_iosNativeInterface.PluginSetMessageCallback(
                System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(
                    DisposableMessageHandler.s_dispatchMessage));
        }
    }

    internal class IosSkAdNetwork
    {
        public static string[] GetAdNetworkIds()
        {
            // A null native pointer becomes a null string and then an empty array; otherwise the
            // text is split on commas, so "a,b" gives two ids and "" gives one empty id.
            var ids = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(MessageHandler.s_iosNativeInterface.SKAdNetwork_getAdNetworkIds());
            return ids == null ? new string[0] : ids.Split(',');
        }
    }

    internal class IosTcf
    {
        public static string GetConsentString()
        {
            // A null native pointer yields a null consent string.
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(MessageHandler.s_iosNativeInterface.TCF_getConsentString());
        }
    }

    internal class IosUserAgent
    {
        public static bool Request(Action<string, string> callback)
        {
            var requestId = MessageHandler.s_iosNativeInterface.UserAgent_request();
            DisposableMessageHandler.RegisterReusableCallback("UserAgent", requestId, new IosUserAgentHandler(callback));
            return true;
        }
    }

    internal class IosUserAgentHandler : INativeMessageHandler
    {
        private Action<string, string> callback;

        public IosUserAgentHandler(Action<string, string> callback)
        {
            this.callback = callback;
        }

        public void HandleNativeMessage(string message)
        {
            // The raw message is the user agent itself; nothing is parsed and no error is ever
            // reported.
            callback(message, null);
            DisposableMessageHandler.UnregisterReusableCallback(this);
        }
    }

    internal class IosVendorIdentifier
    {
        public static string GetIdentifier()
        {
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(MessageHandler.s_iosNativeInterface.VendorIdentifier_getIdentifier());
        }
    }
}
