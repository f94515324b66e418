using UnityEngine;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// Implementation of the audio volume retrieval API for android
	/// </summary>
	internal class AndroidGetAudioVolume
	{
		/// <summary>
		/// Call the native android plugin to get the current audio volume
		/// </summary>
		public static float requestAudioVolume ()
		{
			AndroidJavaClass bridge = new AndroidJavaClass ("com.beldenix.nativeplugin.Audio");
			// Each call makes a blocking JNI call; GetVolume.refreshVolume throttles how often it
			// is reached.
			return bridge.CallStatic<float>("requestAudioVolume");
		}
	}
}
