/*
 * Opens a URL through the iOS native presenter on iPhone, and through Unity's Application.OpenURL
 * elsewhere.
 */
using UnityEngine;

namespace Beldenix.Core.Native
{
	public class OpenUrl
	{
		public static void Open (string url, string nativeAppInstallUrl = null)
		{
			switch (Application.platform) {
			case RuntimePlatform.IPhonePlayer:
				IosAdPresenter.PresentUrl (url, nativeAppInstallUrl);
				break;
			// Here nativeAppInstallUrl is ignored and only url is opened.
			default:
                // Everything else
                Application.OpenURL(url);
				break;
			}
		}
	}
}
