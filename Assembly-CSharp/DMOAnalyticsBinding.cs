/*
 * Forwards analytics events to a native analytics layer: on iOS through functions linked into the
 * player, on Android through static methods of a Java activity class, and on other platforms it
 * does nothing. Events with context have their details serialized to JSON first. On Android, the
 * selected store's key pair is passed to Java before an event is logged.
 */
using System.Runtime.InteropServices; 
using UnityEngine;
using LitJson;
using System.Collections.Generic;
	
public class DMOAnalyticsBinding : MonoBehaviour 
{
		public const string amazonKey = "YOUR_AMAZON_KEY"; 
		public const string amazonSecret = "YOUR_AMAZON_SECRET"; 
		public const string googlePlayKey = "YOUR_GOOGLE_PLAY_KEY";
		public const string googlePlaySecret = "YOUR_GOOGLE_PLAY_SECRET";

		[DllImport("__Internal")]
		private static extern void _dmoLogAnalyticsEvent(string @event);

		[DllImport("__Internal")]
		private static extern void _dmoLogAnalyticsEventWithContext(string scope, string jDetails);

		/// <summary>
		/// Set after the first Android call to LogAnalyticsEventWithContext, so later calls from
		/// that method skip sending keys; LogAnalyticsEvent neither reads nor sets it.
		/// </summary>
		private static bool keysSet = false; 
		public static void LogAnalyticsEvent (string @event, AppStore store)
		{
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				_dmoLogAnalyticsEvent(@event);
			}
			else if (Application.platform == RuntimePlatform.Android)
			{

				using (var jc = new AndroidJavaClass("com.dravador.ducktales.UnityPlayerCustomActivity")) 
				{
					// Keys are sent on every call from this method, and a store other than these
					// two sends none.
					if (store == AppStore.GooglePlay)	
					{
						jc.CallStatic("_setDMOAnalyticsKeys", googlePlayKey, googlePlaySecret);
					}
					else if (store == AppStore.Amazon)
					{
						jc.CallStatic("_setDMOAnalyticsKeys", amazonKey, amazonSecret);
					}
					jc.CallStatic("_dmoLogAnaltyicsEvent", @event);
				}
			}
		}

		public static void LogAnalyticsEventWithContext(string scope, Dictionary<string, object> details, AppStore store)
		{
			try 
			{
				// Serializing before the platform check means that if this throws a JsonException,
				// it is logged below and nothing is sent on any platform.
				string jDetails = JsonMapper.ToJson(details); 
				
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					Debug.Log("<==================Logging event for DMOAnalytics " + scope + "====================>"); 
					_dmoLogAnalyticsEventWithContext(scope, jDetails);
				}
				else if (Application.platform == RuntimePlatform.Android)
				{
					Debug.Log ("We are trying to LogAnalyticsEvent" + scope); 
				
					using (var jc = new AndroidJavaClass("com.dravador.ducktales.UnityPlayerCustomActivity")) 
					{
						if (!keysSet)
						{
							if (store == AppStore.GooglePlay)	
							{
								jc.CallStatic("_setDMOAnalyticsKeys", googlePlayKey, googlePlaySecret);
							}
							else if (store == AppStore.Amazon)
							{
								jc.CallStatic("_setDMOAnalyticsKeys", amazonKey, amazonSecret);
							}
						
							keysSet = true; 
						}

						jc.CallStatic("_dmoLogAnaltyicsEventWithContext", scope, jDetails); 
					}
				}
			}
			catch(JsonException e)
			{
				Debug.Log (e.Message); 
			}
		}
}
