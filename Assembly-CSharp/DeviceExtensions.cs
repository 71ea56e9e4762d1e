using System.Runtime.InteropServices;
using UnityEngine;

public class DeviceExtensions
{
#if UNITY_IPHONE
	[DllImport("__Internal")]
	private static extern void _keepUnityPaused(bool paused);
#endif

	public static void KeepUnityPaused(bool paused)
	{
#if UNITY_IPHONE
		if (Application.platform == RuntimePlatform.IPhonePlayer)
		{
			_keepUnityPaused(paused);
		}
#endif
	}
}
