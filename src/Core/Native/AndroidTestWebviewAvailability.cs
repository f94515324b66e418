using UnityEngine;
using System;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// Get android webview availability
	/// </summary>
	class AndroidTestWebviewAvailability
	{
		/// <summary>
		/// The callback of the last request, registered under the fixed id 0
		/// </summary>
		private static AVCallback s_lastCallback;

		/// <summary>
		/// Get the android webview availability
		/// </summary>
		/// <param name="callback">Callback to receive whether the webview is available</param>
		/// <returns>Returns true if the request was acted upon (always on android)</returns>
		public static bool requestWebviewAvailability(Action<bool> callback)
		{
			// Registered before the Java call under the fixed id 0, so the reply is found at the
			// next poll. A callback still under that id (its reply not yet in, or it threw) gives
			// way to this one, which gets the next reply.
			AndroidMessageHandler.UnregisterReusableCallback(s_lastCallback);
			s_lastCallback = new AVCallback(callback);
			AndroidMessageHandler.RegisterReusableCallback("TestWebview", 0, s_lastCallback);

			AndroidJavaClass bridge = new AndroidJavaClass("com.beldenix.nativeplugin.WebTexture");
			bridge.CallStatic("testWebviewAvailability");
			bridge.Dispose();
			return true;
		}

		/// <summary>
		/// Helper class to receive callback messages from the java implementation of the request method
		/// </summary>
		class AVCallback : INativeMessageHandler {
			private Action<bool> callback;
			public AVCallback(Action<bool> callback)
			{
				this.callback = callback;
			}

			/// <summary>
			/// Respond to the java callback
			/// </summary>
			/// <param name="message">A message with the value 1 if the webview is available</param>
			public void HandleNativeMessage(string message)
			{
				// Any reply other than "1", including null, means unavailable. Unregistering frees
				// the fixed key for the next request.
				callback(message == "1");
				AndroidMessageHandler.UnregisterReusableCallback(this);
			}
		}
	}
}
