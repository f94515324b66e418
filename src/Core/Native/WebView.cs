using System;
using UnityEngine;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// Webview availability check
	/// </summary>
	public class WebView
	{
		/// <summary>
		/// Request whether the webview is available on this platform
		/// </summary>
		/// <param name="callback">Callback to receive whether the webview is available</param>
		/// <returns>Whether the request has been acted upon (always true)</returns>
		public static bool requestWebviewAvailability(Action<bool> callback)
		{
			switch (Application.platform) {
			case RuntimePlatform.IPhonePlayer:
				// iOS and macOS answer synchronously, before this method returns.
				callback(true);
				return true;
			case RuntimePlatform.Android:
				// Android answers later, from pollMessages.
				return AndroidTestWebviewAvailability.requestWebviewAvailability (callback);
			case RuntimePlatform.OSXEditor:
				callback(true);
				return true;
			case RuntimePlatform.OSXPlayer:
				callback(true);
				return true;
			default:
				// Other platforms report unavailable but still return true, because the request
				// was answered.
				callback(false);
				return true;
			}
		}
	}
}
