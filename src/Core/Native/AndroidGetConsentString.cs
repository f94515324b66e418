using UnityEngine;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// Retrieve the android consent string
	/// </summary>
	class AndroidGetConsentString {
		/// <summary>
		/// Call the native plugin to get the consent string
		/// </summary>
		public static string requestConsentString()
		{
			AndroidJavaClass bridge = new AndroidJavaClass ("com.beldenix.nativeplugin.TCF"); 
			// Blocking JNI call that returns whatever string the plugin gives back.
			return bridge.CallStatic<string>("getConsentString");
		}
	}
}
