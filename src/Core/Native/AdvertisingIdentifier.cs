using UnityEngine;
using System;
using Beldenix.Core.Native;

namespace Beldenix.Core.Native
{
	internal class AdvertisingIdentifier
	{
#if UNITY_ANDROID
		public static bool RequestIdentifier(Action<string, int, string> callback)
		{
			var advertisingIdentifier = new AndroidJavaClass("com.beldenix.nativeplugin.AdvertisingIdentifier");
			var requestId = advertisingIdentifier.CallStatic<int>("requestIdentifier");
			DisposableMessageHandler.RegisterReusableCallback("AdvertisingIdentifier", requestId, new AdvertisingIdentifierCallback(callback));
			return true;
		}
#endif
	}

	internal class AdvertisingIdentifierCallback : INativeMessageHandler
	{
		private Action<string, int, string> callback;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="callback"></param>
		public AdvertisingIdentifierCallback(Action<string, int, string> callback)
		{
			this.callback = callback;
		}

		/// <summary>
		/// Handles the native message.
		/// </summary>
		/// <param name="message">Message.</param>
		public void HandleNativeMessage(string message)
		{
			var results = message.Split('$');
			if (results.Length != 2)
			{
				callback.Invoke(null, 0, "Invalid Result");
			}
			else
			{
				// A number that fails to parse gives 0.
				Int32.TryParse(results[1], out int number);
				callback.Invoke(results[0], number, null);
			}
			
			DisposableMessageHandler.UnregisterReusableCallback(this);
		}
	}
}
