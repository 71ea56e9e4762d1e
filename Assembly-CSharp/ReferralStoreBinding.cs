/*
 * Opens a native referral store on iOS or Android. On other platforms nothing happens.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public class ReferralStoreBinding : MonoBehaviour {

	public static Action referralStoreDisplayedEvent;

	public static Action referralStoreClosedEvent;

	[DllImport("__Internal")]
	private static extern void _referralStoreShowButton();

	public static void ShowStore()
	{
		if( Application.platform == RuntimePlatform.IPhonePlayer ) {
			// Unity stays paused before the native store appears.
			DeviceExtensions.KeepUnityPaused( true );

			// Subscribers are told the store is shown, on iOS only.
			if( referralStoreDisplayedEvent != null )
				referralStoreDisplayedEvent();

			_referralStoreShowButton();

		} else if ( Application.platform == RuntimePlatform.Android ) {
			// On Android, a static Java method opens the store.
			using( AndroidJavaClass activity = new AndroidJavaClass( "com.dravador.ducktales.UnityPlayerCustomActivity" ) )
				activity.CallStatic( "_referralStoreShowButton" );
		}
	}
}
