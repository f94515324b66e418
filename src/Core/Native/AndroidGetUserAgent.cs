using System;
using UnityEngine;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// Android implementation of the userAgent request method
	/// </summary>
	internal class AndroidGetUserAgent
	{
		/// <summary>
		/// Request the UserAgent from Java code
		/// </summary>
		/// <param name="callback">Callback to call when the userAgent is retrieved</param>
		/// <returns>Returns true if the request was acted upon</returns>
		public static bool requestUserAgent (Action<string,string> callback)
		{
			AndroidJavaClass bridge = new AndroidJavaClass ("com.beldenix.nativeplugin.UserAgent"); 
			// The Java side picks the handler id, so registration can only follow this call.
			// Replies wait in the queue until pollMessages, so an early reply still finds the
			// callback.
			int handlerId = bridge.CallStatic<int> ("requestUserAgent");
			AndroidMessageHandler.RegisterReusableCallback ("UserAgent", handlerId, new UserAgentRetriever (callback));
			return true;
		}

		/// <summary>
		/// Container for the callback that will be called by the Java code when the userAgent is retrieved
		/// </summary>
		class UserAgentRetriever : INativeMessageHandler {
			private Action<string,string> callback;

			public UserAgentRetriever (Action<string,string> callback) 
			{
				this.callback = callback;
			}

			/// <summary>
			/// Respond to the Java code, call the callback and unregister this callback
			/// </summary>
			/// <param name="message">The userAgent received from the Java code</param>
			public void HandleNativeMessage (string message)
			{
				// The error text is set only when the user agent is null.
				this.callback(message, message == null ? "Unable to retrieve UserAgent" : null);
				AndroidMessageHandler.UnregisterReusableCallback (this);
			}
		}
	}
}
