namespace Beldenix.Core.Native
{
	/// <summary>
	/// Global volume accessor
	/// </summary>
	public class GetVolume
	{
		/// <summary>
		/// Duration in seconds after the first refresh during which the volume is polled more often
		/// </summary>
		private const float StartupPeriod = 2f;

		/// <summary>
		/// The current audio output volume
		/// </summary>
		private static float m_currentVolume;

		/// <summary>
		/// The last observed raw audio output volume
		/// </summary>
		private static float m_lastVolume;

		/// <summary>
		/// Time of the last volume request
		/// </summary>
		private static float m_lastRefreshTime = -1f;

		/// <summary>
		/// Time of the first refresh
		/// </summary>
		private static float m_firstRefreshTime = -1f;

		/// <summary>
		/// The current audio output volume
		/// </summary>
		public static float CurrentVolume
		{
			get
			{
				return m_currentVolume;
			}
		}

		/// <summary>
		/// Refresh the current audio output volume
		/// </summary>
		internal static void refreshVolume()
		{
			// Unscaled time keeps polling going while Time.timeScale is zero.
			float now = UnityEngine.Time.unscaledTime;
			if (m_firstRefreshTime < 0f)
			{
				m_firstRefreshTime = now;
			}
			bool startingUp = now - m_firstRefreshTime <= StartupPeriod;
			// During the first 2 seconds the volume is fetched every 0.2 s, then once a second.
			// The initial -1 makes the first call always fetch: first call at t=5 fetches, t=5.1
			// reuses the value, t=5.25 fetches again.
			if (now - m_lastRefreshTime >= 1f || startingUp && now - m_lastRefreshTime >= 0.2f)
			{
				m_lastRefreshTime = now;
				m_lastVolume = requestVolume();
				m_currentVolume = m_lastVolume;
				if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer && startingUp)
				{
					// On iOS startup readings are reported as 0. The raw value is kept in
					// m_lastVolume and reported once startup ends.
					m_currentVolume = 0f;
				}
			}
			else if (!startingUp)
			{
				// Within startup the last fetch's value stands, so iOS keeps reporting 0.
				m_currentVolume = m_lastVolume;
			}
		}

		/// <summary>
		/// Request an update for the audio output volume
		/// </summary>
		/// <returns>The requested volume</returns>
		internal static float requestVolume()
		{
			switch (UnityEngine.Application.platform)
			{
			case UnityEngine.RuntimePlatform.IPhonePlayer:
				return IosAudio.RequestAudioVolume ();
			case UnityEngine.RuntimePlatform.Android:
				return AndroidGetAudioVolume.requestAudioVolume ();
			}
			// Platforms without a native volume read get a fixed 0.75.
			return 0.75f;
		}
	}
}
