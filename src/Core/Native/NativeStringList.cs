using UnityEngine;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// Retrieves a list of strings from the native iOS plugin
	/// </summary>
	public class NativeStringList
	{
		/// <summary>
		/// Request the list of strings from the device
		/// </summary>
		/// <returns>The strings returned by the native plugin, or an empty array on other platforms</returns>
		public static string[] requestStrings()
		{
			switch (Application.platform) {
			case RuntimePlatform.IPhonePlayer:
				return IosSkAdNetwork.GetAdNetworkIds ();
			}
			// Non-iOS platforms get a new empty array, never null, so callers can iterate without
			// checks.
			return new string[0];
		}
	}
}
