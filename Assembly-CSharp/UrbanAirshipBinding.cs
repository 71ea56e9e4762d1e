using System.Runtime.InteropServices;
using UnityEngine;

public class UrbanAirshipBinding 
{
#if UNITY_IPHONE
	[DllImport("__Internal")]
	private static extern void _uaRegisterDeviceToken(string deviceToken, string alias);

	[DllImport("__Internal")]
	private static extern void _uaSetAlias(string alias); 
#endif

	public static void RegisterDeviceToken(string deviceToken)
	{
		RegisterDeviceToken(deviceToken, null);
	}

	public static void RegisterDeviceToken(string deviceToken, string alias)
	{
#if UNITY_IPHONE
		if (Application.platform == RuntimePlatform.IPhonePlayer)
		{
			_uaRegisterDeviceToken(deviceToken, alias);
		}
#endif
	}

	public static void SetAlias(string alias)
	{
#if UNITY_IPHONE
		if (Application.platform == RuntimePlatform.IPhonePlayer)
		{
			_uaSetAlias(alias);
		}
#endif
	}
}
