using UnityEngine;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// Get the GDPR consent string from the phone. Consent string is a string defined in GDPR (documented here:
	/// https://github.com/InteractiveAdvertisingBureau/GDPR-Transparency-and-Consent-Framework/blob/master/Consent%20string%20and%20vendor%20list%20formats%20v1.1%20Final.md)
	/// </summary>
	public class GetConsentString
	{
		/// <summary>
		/// Request the GDPR consent string from the device
		/// </summary>
		/// <returns>The GDPR consent string</returns>
		public static string requestConsentString()
		{
			switch (Application.platform) {
			case RuntimePlatform.IPhonePlayer:
				return IosTcf.GetConsentString ();
			case RuntimePlatform.Android:
				return AndroidGetConsentString.requestConsentString ();
			}
			// macOS and all other platforms get an empty string, never null.
			return string.Empty;
		}
	}
}
