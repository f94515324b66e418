using System;
using UnityEngine;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// User agent helper class
	/// </summary>
	public class RetrieveUserAgent
    {
		/// <summary>
		/// Retrieve the device userAgent
		/// </summary>
		/// <param name="callback">Method to call back when the user agent is retrieved</param>
		/// <returns>Returns true if the device supports this retrieval method</returns>
        public static bool requestUserAgent(Action<string,string> callback)
        {
			// The callback receives (userAgent, error); on Android error is non-null only when
			// userAgent is null.
			switch(Application.platform) {
			case RuntimePlatform.IPhonePlayer:
				return IosUserAgent.Request (callback);
			case RuntimePlatform.Android:
				return AndroidGetUserAgent.requestUserAgent (callback);
			case RuntimePlatform.OSXPlayer:
			case RuntimePlatform.OSXEditor:
				return MacGetUserAgent.requestUserAgent (callback);
			}
			// Other platforms return false and the callback is never called.
			return false;
        }
    }
}
