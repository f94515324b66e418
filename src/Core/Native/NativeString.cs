using UnityEngine;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// Retrieves a string from the native iOS plugin
	/// </summary>
	public class NativeString
	{
		/// <summary>
		/// Request the string from the device
		/// </summary>
		/// <returns>The string returned by the native plugin, or an empty string on other platforms</returns>
		public static string requestString()
		{
			switch (Application.platform) {
			case RuntimePlatform.IPhonePlayer:
				return IosVendorIdentifier.GetIdentifier ();
			}
			// Non-iOS platforms get an empty string, never null.
			return string.Empty;
		}
	}
}
