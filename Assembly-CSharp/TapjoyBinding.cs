using System;
using System.Runtime.InteropServices;
using UnityEngine;

public class TapjoyBinding 
{
		public static System.Action tapjoyDisplayedEvent;
		public static System.Action tapjoyClosedEvent;
		
#if UNITY_IPHONE
		[DllImport("__Internal")]
		private static extern void _tapjoyShowOffers(string appId);

	[DllImport("__Internal")]
	private static extern void _tapjoySetUserId(string userId);
#endif

		public static string coindID { 
				get { return "YOUR_TAPJOY_COIN_CURRENCY_ID" ; }
		}

		public static string gemId { 
				get { return "YOUR_TAPJOY_GEM_CURRENCY_ID" ; }
		}

		public static void ShowOfferWall (string appId) 
		{
#if UNITY_IPHONE
				if (Application.platform == RuntimePlatform.IPhonePlayer) {
						_tapjoyShowOffers(appId);
				}
#endif
				if (Application.platform == RuntimePlatform.Android) {
						using (AndroidJavaClass jc = new AndroidJavaClass("com.dravador.ducktales.UnityPlayerCustomActivity")) {
								jc.CallStatic("_tapjoyShowOffersWall", appId);
						}
				}
		}

	public static void SetUserId(string userId)
	{
		Debug.Log(String.Format("Tapjoy: Setting user id: {0}", userId));

#if UNITY_IPHONE
		if (Application.platform == RuntimePlatform.IPhonePlayer)
		{
			_tapjoySetUserId(userId);
		}
#endif
		if (Application.platform == RuntimePlatform.Android) {
			using (AndroidJavaClass jc = new AndroidJavaClass("com.dravador.ducktales.UnityPlayerCustomActivity")) {
				jc.CallStatic("_tapjoySetUserId", userId);
			}
		}
	}


}
