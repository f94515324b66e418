using System;
using UnityEngine;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// Advertising ID retrieval
	/// </summary>
	public class RetrieveAdvertisingId
	{
		/// <summary>
		/// Request the advertising ID from the device
		/// </summary>
		/// <param name="nonStandard">Whether to treat this as a non-standard device - should be false for most cases</param>
		/// <param name="callback">Callback to pass the AD ID to</param>
		/// <returns>True if the device advertising ID was retrieved (i.e. the platform is supported)</returns>
		public static bool requestAdvertisingId (bool nonStandard, Action<string,int,string> callback)
		{
			switch (Application.platform) {
			case RuntimePlatform.IPhonePlayer:
				return IosAdvertisingIdentifier.Request (nonStandard, callback);

			case RuntimePlatform.Android:
				return AndroidAdvertisingIdentifier.Request(callback);

			case RuntimePlatform.OSXPlayer:
			case RuntimePlatform.OSXEditor:
				return MacGetAdvertisingId.requestAdvertisingId(callback);

			default:
				// Other platforms use Unity's own async request; its return value says whether the
				// platform supports it.
				return Application.RequestAdvertisingIdentifierAsync((advertisingId, trackingEnabled, errorMsg) => 
                    {
                        // The bool becomes an AdTrackingOptOutOptions value cast to int to fit the
                        // callback's int argument.
                        callback(advertisingId, trackingEnabled ? (int)AdTrackingOptOutOptions.TrackingEnabled : (int)AdTrackingOptOutOptions.UserOptOut, errorMsg);
                    });
			}
		}
	}
}
