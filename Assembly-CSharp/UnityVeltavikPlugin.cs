/*
 * Keeps one static analytics client alive for the whole app from a persistent scene object. Awake
 * registers the singleton and keeps its GameObject across scene loads; Start builds the client
 * from inspector settings, device info and a Wi-Fi check, broadcasts OnVeltavikInit, starts the
 * session and sends nine fixed events. The static Track, Untrack, SendGeneralEvent and
 * GetDictionary wrappers forward to the client and do nothing while no session exists.
 * VELTAVIKPostHandler sends payloads as coroutine web posts and reports through callbacks. On
 * quit, EndSession broadcasts OnVeltavikQuit, stops pending posts and clears the client, so later
 * calls become no-ops.
 */
using System;
using UnityEngine;
using VELTAVIK;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using Ionic.Zlib;

public class UnityVeltavikPlugin : MonoBehaviour
{

    public static UnityVeltavikPlugin Instance { get; private set; }
    /// <summary>
    /// Reads straight from the client, so it needs an active session, unlike the guarded static
    /// wrappers.
    /// </summary>
    public string DeviceID { get { return veltavik.DeviceID; } }
    private static API veltavik { get; set; }

    public bool useOverride = false;
    public string apiKey = string.Empty;
    public string version = string.Empty;
    public string urlOverride = string.Empty;
    public bool supressDebug = true;

    private bool isOnline = false;

    public void Awake()
    {
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }
   
    public void Start()
    {
        RestartSession();
    }

	private void RestartSession()
	{
		// A disabled component creates no session, which leaves every static wrapper a no-op.
		if (enabled)
        {
            // veltavik is static, so a second instance or a repeated Start must not replace a running
            // session.
            if( veltavik != null )
            {
                Debug.LogWarning("Calling Restart Session while session active!");
                return;
            }

            // set debugger if not suppressed
            if( !supressDebug )
            {
                API.logger = Debug.Log;
                API.errLogger = Debug.LogError;
            }
            else
            {
                API.logger = null;
                API.errLogger = null;
            }
            
            // init helper with the desired constructor
            if( useOverride && urlOverride != string.Empty )
    		{
    			// The override URL is used only when the flag is set and the URL is non-empty;
    			// otherwise the constructor without a URL runs.
    			veltavik = new API(urlOverride, apiKey, version, GetSystemInfo(), WifiConnection);
            }
            else
            {
                veltavik = new API(apiKey, version, GetSystemInfo(), WifiConnection);
            }
            
            // Receivers run after veltavik is set, so their Track calls take effect, and before
            // StartSession.
            foreach (GameObject g in FindObjectsOfType(typeof(GameObject)))
            {
                g.SendMessage("OnVeltavikInit", SendMessageOptions.DontRequireReceiver);
            }

            // post event
    		veltavik.StartSession();

            // Sent after StartSession through the static wrapper, which passes here because
            // veltavik was just assigned.
            SendGeneralEvent("evt_1", null);
            SendGeneralEvent("evt_2", null);
            SendGeneralEvent("evt_3", null);
            SendGeneralEvent("evt_4", null);
            SendGeneralEvent("evt_5", null);
            SendGeneralEvent("evt_6", null);
            SendGeneralEvent("evt_7", null);
            SendGeneralEvent("evt_8", null);
            SendGeneralEvent("evt_9", null);
        }
	}

    public void VELTAVIKPostHandler( string uri, Dictionary<string,object> obj, Action<string> success, Action<Error> failure )
    {
        StartCoroutine(VELTAVIKPostHandler_Coroutine(uri, obj, success, failure));
    }

    IEnumerator VELTAVIKPostHandler_Coroutine(string uri, Dictionary<string,object> obj, Action<string> success, Action<Error> failure)
    {
        string json = string.Empty;
        
        // convert to json
        try
        {
            json = JsonMapper.ToJson(obj);
        }
        catch( JsonException )
        {
            failure( Error.VELTAVIKErrorJSONGenerate );
            yield break;
        }
        
		var form = new WWWForm();

        // The whole JSON payload travels as a single form field rather than one field per key.
        form.AddField("json_data_special", json);

        WWW www = new WWW(uri, form);
        yield return www;

        // If the session ended while the request was in flight, neither callback runs.
        if( veltavik == null ) yield break;

        // response
        if( !String.IsNullOrEmpty(www.error) )
        {
            Debug.LogError( "VELTAVIK: Failure: " + www.error );

            if (failure != null)
            {
                failure(Error.VELTAVIKErrorNetwork);
            }
        }
        else
        {
            if( success != null )
            {
                success(www.text);
            }
        }
    }
 
    void OnApplicationQuit()
    {
        EndSession();
    }
 
    void OnApplicationPause(bool pause)
    {       
    }

    private void EndSession()
    {
        if( veltavik == null )
        {
            Debug.LogWarning("Calling EndSession on an veltavik object that is not active");
            return;
        }
        
        foreach (GameObject g in FindObjectsOfType(typeof(GameObject)))
        {
            g.SendMessage("OnVeltavikQuit", SendMessageOptions.DontRequireReceiver);
        }

        // Stopping coroutines before StopSession means no pending post resumes and calls its
        // callbacks once the client is gone.
        StopAllCoroutines();
        veltavik.StopSession();
        veltavik = null;
    }

	public Dictionary<string,string> GetSystemInfo()
	{
		Dictionary<string,string> info = new Dictionary<string,string>{
				{"os", SystemInfo.operatingSystem},
				{"memorySize", SystemInfo.systemMemorySize.ToString()},
				{"graphicsdevicename", SystemInfo.graphicsDeviceName},
				{"processorcount", SystemInfo.processorCount.ToString()},
				{"processortype", SystemInfo.processorType},
				{"devicetype", SystemInfo.deviceType.ToString()},
				{"deviceUID", SystemInfo.deviceUniqueIdentifier},
                {"applicationDataRoot", Application.persistentDataPath},
                {"platform", Application.platform.ToString()}
		};

		return info;
	}

    private bool WifiConnection()
    {
        // Only local-network reachability counts, so a device on mobile data reports false.
        return Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork;
    }

    public static void TrackObject(object o)
    {
        if( veltavik == null )
        {
            return;
        }
        veltavik.TrackObject(o);
    }

    public static void UntrackObject(object o)
    {
        if( veltavik == null )
        {
            return;
        }
        veltavik.UntrackObject(o);
    }

    public static void TrackType(Type t)
    {
        if (veltavik == null)
        {
            return;
        }
        veltavik.TrackType(t);
    }

    public static void UntrackType(Type t)
    {
        if (veltavik == null)
        {
            return;
        }
        veltavik.UntrackType(t);
    }

    public static void SendGeneralEvent( string evtName, Dictionary<string,object> data )
    {
        if (veltavik == null)
        {
            return;
        }
        // A call such as SendGeneralEvent(name, null) binds to this overload, because C# prefers
        // the candidate that needs no defaulted optional parameters; the object array is passed as
        // null.
        veltavik.SendGeneralEvent(evtName, null, data);
    }

    public static void SendGeneralEvent( string evtName, object[] objs = null, Dictionary<string,object> data = null )
    {
        if( veltavik == null )
        {
            return;
        }
        veltavik.SendGeneralEvent(evtName, objs, data);
    }

    public static Dictionary<string,object> GetDictionary( object obj )
    {
        // With no session, callers get a fresh empty dictionary instead of null.
        if (veltavik == null) return new Dictionary<string, object>();
        return veltavik.GetDictionary(obj);
    }

    void OnDestroy()
    {
        // Only the singleton reference is cleared here; the session itself ends through
        // OnApplicationQuit.
        Instance = null;
    }
}
