using UnityEngine;
using System;
using System.Runtime.InteropServices;
using AOT;

namespace Beldenix.Core.Native
{
	/// <summary>
	/// Android native message handler. This class listens for messages sent by the Android plugin
	/// and sends them on to the relevant handler
	/// </summary>
	internal class AndroidMessageHandler : DisposableMessageHandler {
		/// <summary>
		/// Register the message handler as a plugin
		/// </summary>
		override public void Register ()
		{
			// Needs setCallback_Android to have run first, since s_androidNativeInterface stays
			// null until then.
			MessageHandler.s_androidNativeInterface.PluginSetMessageCallback (Marshal.GetFunctionPointerForDelegate (s_dispatchMessage));
		}
	}
}
