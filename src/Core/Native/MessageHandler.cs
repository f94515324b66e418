namespace Beldenix.Core.Native
{
	/// <summary>
	/// Registers an interface relevant to the current OS natively
	/// </summary>
	internal class MessageHandler {
		public static void setCallback_Android(IAndroidNativeInterface callbackPlatform) {
			s_androidNativeInterface = callbackPlatform;
		}
		public static void setCallback_IOS(IIOSNativeInterface callbackPlatform) {
			s_iosNativeInterface = callbackPlatform;
		}
		public static void setCallback_Mac(IMacNativeInterface callbackPlatform) {
			s_macNativeInterface = callbackPlatform;
		}

		/// <summary>
		/// Each stays null until its setCallback_ method is called; nothing here clears them.
		/// </summary>
		internal static IAndroidNativeInterface s_androidNativeInterface { get; private set; }
		internal static IIOSNativeInterface s_iosNativeInterface { get; private set; }
		internal static IMacNativeInterface s_macNativeInterface { get; private set; }

		/// <summary>
		/// Determines whether a native interface has been registered for the current OS
		/// </summary>
		/// <returns><c>true</c>, if the native plugin is available, <c>false</c> otherwise.</returns>
		public static bool nativePluginIsAvailable() {
			// Checks only the current platform's interface; any other platform returns false.
			switch (UnityEngine.Application.platform) {
			case UnityEngine.RuntimePlatform.IPhonePlayer:
				return (s_iosNativeInterface != null);
			case UnityEngine.RuntimePlatform.Android:
				return (s_androidNativeInterface != null);
			case UnityEngine.RuntimePlatform.OSXPlayer:
			case UnityEngine.RuntimePlatform.OSXEditor:
				return (s_macNativeInterface != null);
			}
			return false;
		}

		/// <summary>
		/// Determines which platforms have a native message handler registered
		/// </summary>
		/// <returns>True if the current OS has a native message handler associated with it</returns>
		public static bool methodSupported() {
			// Depends on the platform alone, so it can be true while nativePluginIsAvailable is
			// still false.
			switch (UnityEngine.Application.platform) {
			case UnityEngine.RuntimePlatform.IPhonePlayer:
			case UnityEngine.RuntimePlatform.Android:
			case UnityEngine.RuntimePlatform.OSXPlayer:
			case UnityEngine.RuntimePlatform.OSXEditor:
				return true;
			}
			return false;
		}
	}
}
