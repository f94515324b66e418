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
		/// Get the android webview availability
		/// </summary>
		/// <param name="callback">Callback to receive whether the webview is available</param>
		/// <returns>Returns true if the request was acted upon (always on android)</returns>
		public static bool requestWebviewAvailability(Action<bool> callback)
		{
			// Registered before the Java call under the fixed id 0, so the reply is found at the
			// next poll. A second request before the reply arrives throws on the duplicate key.
			AndroidMessageHandler.RegisterReusableCallback("TestWebview", 0, new AVCallback(callback));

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
