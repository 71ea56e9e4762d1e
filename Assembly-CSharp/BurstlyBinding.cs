using UnityEngine;
using System.Runtime.InteropServices;
using System.Collections.Generic;

public class BurstlyBinding : MonoBehaviour
{
    public static readonly string MAIN_MENU_ZONEID_IOS         = "YOUR_MAIN_MENU_ZONE_ID_IOS";
    public static readonly string MAIN_MENU_ZONEID_AND         = "YOUR_MAIN_MENU_ZONE_ID_ANDROID";
    public static readonly string MAIN_MENU_ZONEID_AMZ         = "YOUR_MAIN_MENU_ZONE_ID_AMAZON";

    public static readonly string OPTIONS_ZONEID_IOS           = "YOUR_OPTIONS_ZONE_ID_IOS";
    public static readonly string OPTIONS_ZONEID_AND           = "YOUR_OPTIONS_ZONE_ID_ANDROID";
    public static readonly string OPTIONS_ZONEID_AMZ           = "YOUR_OPTIONS_ZONE_ID_AMAZON";

    public static readonly string PICK_YOUR_MAP_ZONEID_IOS     = "YOUR_PICK_YOUR_MAP_ZONE_ID_IOS";
    public static readonly string PICK_YOUR_MAP_ZONEID_AND     = "YOUR_PICK_YOUR_MAP_ZONE_ID_ANDROID";
    public static readonly string PICK_YOUR_MAP_ZONEID_AMZ     = "YOUR_PICK_YOUR_MAP_ZONE_ID_AMAZON";

    public static readonly string ENDGAME_INTERSTIT_ZONEID_IOS = "YOUR_ENDGAME_INTERSTITIAL_ZONE_ID_IOS";
    public static readonly string ENDGAME_INTERSTIT_ZONEID_AND = "YOUR_ENDGAME_INTERSTITIAL_ZONE_ID_ANDROID";
    public static readonly string ENDGAME_INTERSTIT_ZONEID_AMZ = "YOUR_ENDGAME_INTERSTITIAL_ZONE_ID_AMAZON";

    public static readonly string BOOT_INTERSTIT_ZONEID_IOS    = "YOUR_BOOT_INTERSTITIAL_ZONE_ID_IOS";
    public static readonly string BOOT_INTERSTIT_ZONEID_AND    = "YOUR_BOOT_INTERSTITIAL_ZONE_ID_ANDROID";
    public static readonly string BOOT_INTERSTIT_ZONEID_AMZ    = "YOUR_BOOT_INTERSTITIAL_ZONE_ID_AMAZON";

    public static readonly string PREGAME_INTERSTIT_ZONEID_IOS = "YOUR_PREGAME_INTERSTITIAL_ZONE_ID_IOS";
    public static readonly string PREGAME_INTERSTIT_ZONEID_AND = "YOUR_PREGAME_INTERSTITIAL_ZONE_ID_ANDROID";
    public static readonly string PREGAME_INTERSTIT_ZONEID_AMZ = "YOUR_PREGAME_INTERSTITIAL_ZONE_ID_AMAZON";

    public static readonly string ICON_BANNER_ZONEID_IOS = "YOUR_ICON_BANNER_ZONE_ID_IOS";
    public static readonly string ICON_BANNER_ZONEID_AND = "YOUR_ICON_BANNER_ZONE_ID_ANDROID";
    public static readonly string ICON_BANNER_ZONEID_AMZ = "YOUR_ICON_BANNER_ZONE_ID_AMAZON";

    public static readonly string AMAZON_KEY = "YOUR_BURSTLY_AMAZON_KEY";
    public static readonly string GOOGLE_KEY = "YOUR_BURSTLY_GOOGLE_KEY";

#if UNITY_IPHONE
    [DllImport("__Internal")]
    private static extern void _burstlyShowBannerAd(string zoneId);

    [DllImport("__Internal")]
    private static extern void _burstlyShowInterstitial(string zoneId, string zoneName);

    [DllImport("__Internal")]
    private static extern void _burstlyHideBannerAd();

    [DllImport("__Internal")]
    private static extern void _burstlyShowIconAd(string zoneId);

    [DllImport("__Internal")]
    private static extern void _burstlyInitAd(string zoneId, string zoneName);
    
    [DllImport("__Internal")]
    private static extern void _burstlyShowBannerAd(string zoneId, float left , float top , float right , float bottom );
#endif

    private static string               currAndroidKey      = string.Empty;
    private static Dictionary<AdLocation, string> ads                 = null;
    static Dictionary<AdLocation, string> adsBeingDisplayed = new Dictionary<AdLocation, string>();            //KEY = AD LOCATION, VALUE = ZONEID

    public static System.Action interstitialDisplayedEvent;
    public static System.Action interstitialClosedEvent;

    
    public static void ShowBannerAd(string zoneId)
    {
        if (Application.platform == RuntimePlatform.Android)
        {
            using( AndroidJavaClass unityPlayerClass = new AndroidJavaClass( "com.dravador.ducktales.UnityPlayerCustomActivity" ) )
            {
                unityPlayerClass.CallStatic("_burstlyShowBannerAd", zoneId  );
            }
        }
    }

    public static void ShowBannerAd(AdLocation location, Vector3 position)
    {       
        adsBeingDisplayed[location] = ads[location];

        if (Application.platform == RuntimePlatform.Android)
        {
            using( AndroidJavaClass unityPlayerClass = new AndroidJavaClass( "com.dravador.ducktales.UnityPlayerCustomActivity" ) )
            {
                Debug.Log("The position of the mount is: " + position.ToString());
                unityPlayerClass.CallStatic("_burstlyCreateAd", currAndroidKey,  ads[location], location.ToString(), position.x, position.y);
                unityPlayerClass.CallStatic("_burstlyShowBannerAd", ads[location]);
            }
        }
    }
    
    
    public static void InitAd(AppStore store)
    {
        ads = new Dictionary<AdLocation, string>();
        
        // select right ad keys from dictionary
        if( store == AppStore.Amazon )
        {
            ads[AdLocation.GameLoader] = BOOT_INTERSTIT_ZONEID_AMZ;
            ads[AdLocation.iCon]       = ICON_BANNER_ZONEID_AMZ;
            ads[AdLocation.Options]    = OPTIONS_ZONEID_AMZ;
            ads[AdLocation.PickMap]    = PICK_YOUR_MAP_ZONEID_AMZ;
            ads[AdLocation.PostGameInt]= ENDGAME_INTERSTIT_ZONEID_AMZ;
            ads[AdLocation.PreGameInt] = PREGAME_INTERSTIT_ZONEID_AMZ;
            currAndroidKey             =AMAZON_KEY;
        }
        else if( store == AppStore.GooglePlay )
        {
            currAndroidKey             = GOOGLE_KEY;
            ads[AdLocation.GameLoader] = BOOT_INTERSTIT_ZONEID_AND;
            ads[AdLocation.iCon]       = ICON_BANNER_ZONEID_AND;
            ads[AdLocation.Options]    = OPTIONS_ZONEID_AND;
            ads[AdLocation.PickMap]    = PICK_YOUR_MAP_ZONEID_AND;
            ads[AdLocation.PostGameInt]= ENDGAME_INTERSTIT_ZONEID_AND;
            ads[AdLocation.PreGameInt] = PREGAME_INTERSTIT_ZONEID_AND;
        }

        if (Application.platform == RuntimePlatform.Android)
        {
            using( AndroidJavaClass unityPlayerClass = new AndroidJavaClass( "com.dravador.ducktales.UnityPlayerCustomActivity" ) )
            {
                unityPlayerClass.CallStatic("_burstlyInit",currAndroidKey );
            }
        }
    }

    public static void ShowInterstitial(AdLocation location)
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
#if UNITY_IPHONE
                DeviceExtensions.KeepUnityPaused(true);
           
            if ( interstitialDisplayedEvent != null )
                interstitialDisplayedEvent();

            _burstlyShowInterstitial(ads[location], location.ToString());
#endif
        }
        else if (Application.platform == RuntimePlatform.Android)
        {
            using( AndroidJavaClass unityPlayerClass = new AndroidJavaClass( "com.dravador.ducktales.UnityPlayerCustomActivity" ) )
            {
                unityPlayerClass.CallStatic("_burstlyShowInterstitial", ads[location] , location.ToString() );
            }
        }
    }
    
    public static void HideAds(AdLocation? ignoreAd = null) 
    {
        if( Application.platform == RuntimePlatform.IPhonePlayer)
        {
#if UNITY_IPHONE
             _burstlyHideBannerAd();
           
            foreach (KeyValuePair<AdLocation, string> entry in adsBeingDisplayed)
            {
                if ( ignoreAd != null && entry.Key == ignoreAd ) continue;
                
                BurstlyAds.removeBannerFromView( entry.Key.ToString() );
                BurstlyAds.destroyAdPlacement( entry.Key.ToString() );
            }
            
            adsBeingDisplayed.Clear();
            
            if ( ignoreAd != null )
                adsBeingDisplayed[(AdLocation) ignoreAd] = ads[(AdLocation) ignoreAd];
#endif
        }
        else if( Application.platform == RuntimePlatform.Android )
        {
            using( AndroidJavaClass unityPlayerClass = new AndroidJavaClass( "com.dravador.ducktales.UnityPlayerCustomActivity" ) )
            {
                foreach (KeyValuePair<AdLocation, string> entry in adsBeingDisplayed)
                {
                    if ( ignoreAd != null && entry.Key == ignoreAd ) continue;
                    
                    unityPlayerClass.CallStatic("_burstlyHideBannerAd", entry.Value );
                }
                
                adsBeingDisplayed.Clear();
                
                if ( ignoreAd != null )
                    adsBeingDisplayed[(AdLocation) ignoreAd] = ads[(AdLocation) ignoreAd];
                
            }
        }
    }

    public static void ShowIconAd(AdLocation location)
    {
        if (Application.platform == RuntimePlatform.Android)
        {
            using( AndroidJavaClass unityPlayerClass = new AndroidJavaClass( "com.dravador.ducktales.UnityPlayerCustomActivity" ) )
            {
                unityPlayerClass.CallStatic("_burstlyShowIconAd", ads[location]);
            }
        }
    }
}
