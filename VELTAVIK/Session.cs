/*
 * Tracks one game session: the API key, game version, platform statistics and configuration
 * manager. Construction replaces the platform's deviceUID with a salted hash. Authenticate posts
 * credentials to /api_sessions and loads the reply as configuration. Start_Session and End_Session
 * keep a start time that survives short pauses. Platform statistics, session start and last stop
 * time are static, so they are shared across instances.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LitJson;
using System.Runtime.Remoting.Metadata.W3cXsd2001;

namespace VELTAVIK
{
	/// <summary>
	/// A representation of a game play session
	/// </summary>
	// This class is not exposed to developers, it is just to track the most recent session state
	internal class Session
	{
		class ErrorResponse
		{
			public string error;
		}
		private static Dictionary<string,string> platformStats;

		public static DateTime sessionStart;
		private string GAME_VER;
		private string API_Key;
		public string deviceID{
			get {string _id = null; PlatformStats.TryGetValue("deviceUID",out _id); return _id;}
		}

		private bool auth = false;
		public bool Authenticated{get{return auth;} private set {auth = value;}}

		private ConfigurationManager configManager;
		public ConfigurationManager ConfigManager
		{
			get{return configManager;}
			private set{configManager = value;}
		}


		private static DateTime lastStopTime = DateTime.MinValue;

		/// <summary>
		/// The platform dictionary is stored by reference, so the caller's dictionary also sees
		/// deviceUID replaced by the hash.
		/// </summary>
		public Session(string API_Key, string version, Dictionary<string,string> platform, WifiDelegate handler)
		{
			this.API_Key = API_Key;
			GAME_VER = version;
			PlatformStats = platform;
			ConfigManager = new ConfigurationManager(handler);
			CreateSaltedID();
		}

		public static Dictionary<string,string> PlatformStats 
		{
			get{return platformStats;}
			private set{platformStats = value;}
		}



		
		/// <summary>
		/// Returns whole seconds since the session start, rounded, or 0 if no session has started.
		/// </summary>
		public int sessionLength()
		{
			if(sessionStart == DateTime.MinValue) return 0;
			return (int)Math.Round((DateTime.UtcNow - sessionStart).TotalSeconds);
		}
		
		private string timestamp()
		{
			string val = DateTime.UtcNow.ToString("u");
			API.Log("Timestamp is " + val);
			return val;
		}
		
		public string session_start()
		{
			string val = sessionStart.ToString("u");
			API.Log("session start is " + val);
			return val;
		}
		
		private string platform()
		{
			string ret;
			if(!PlatformStats.TryGetValue("platform",out ret)) ret = "unknown";
			return ret;
		}
		/// <summary>
		/// Passed by ref so that a null dictionary can be replaced. Dictionary.Add throws if any of
		/// the four keys already exists.
		/// </summary>
		public void AddVELTAVIKStandardData(ref Dictionary<string,object> data)
		{
			if(data == null) data = new Dictionary<string, object>();
			data.Add ("timestamp",timestamp());
			data.Add ("session_start",session_start());
			data.Add ("platform",platform());
			data.Add ("session_length",sessionLength());
		}
		/// <summary>
		/// Hashes "deviceUID:API_Key" with SHA-256 into 64 hex characters. A missing deviceUID
		/// leaves null, which concatenates as empty, so only ":" plus the key is hashed.
		/// </summary>
		private void CreateSaltedID()
		{
			string deviceid = string.Empty;
			PlatformStats.TryGetValue("deviceUID",out deviceid);
			deviceid = deviceid + ":" + API_Key;
			
			byte[] id = Encoding.UTF8.GetBytes (deviceid);
			byte[] result = new SHA256Managed().ComputeHash (id);
			string deviceID = new SoapHexBinary (result).ToString ();
			API.Log ("Salted ID is " + deviceID);
			PlatformStats["deviceUID"] = deviceID;
		}
		
		
		
		static Session()
		{
			sessionStart = DateTime.MinValue;
			// Registers a float exporter so that LitJson writes floats through its double writer.
			JsonMapper.RegisterExporter<float> ((float f,JsonWriter w) => w.Write ((double)f)); 
			JsonMapper.RegisterDictionary<List<string>>();
			var s = new ErrorResponse();

			var g = new Events.General();
		}
		
		public bool Initialize()
		{
			return Authenticate ();
		}
		
		public bool Authenticate()
		{
			Dictionary<string,object> data = new Dictionary<string, object>();
			
			data.Add("api_key",API_Key);
			data.Add ("game_ver",GAME_VER);
			data.Add ("device_ID",deviceID);
			data.Add ("platform",platformStats);

			string response = Server.PostEvent("/api_sessions",data);

			HandleAuthenticationResponse (response);
			
			return Authenticated;
		}

		private void HandleAuthenticationResponse (string response)
		{
			API.Log ("Auth response :" + response);
			ErrorResponse err = new ErrorResponse();
			// A reply that cannot be read as ErrorResponse throws JsonException and is treated as
			// carrying no error.
			try
			{
				//try to catch the error response
				if(response != null)err = JsonMapper.ToObject<ErrorResponse>(response);
				
			}
			catch(JsonException)
			{
				API.Log ("reponse wasn't an error, we're good");
			}
			finally
			{
				if(err ==null) err = new ErrorResponse();
			}

			if(response == null)
			{
				// No reply at all is a network failure, which AttemptConnection reports as UNREACHABLE.
				Authenticated = false;
				throw new System.Net.WebException("No reply to authentication");
			}
			if(!string.IsNullOrEmpty(err.error))
			{
				Authenticated = false;
				API.LogError ("Authenticate failed : " + err.error);
			}
			else
			{
				Authenticated = true;
				ConfigManager.UpdateConfiguration(response);
			}
		}
		/// <summary>
		/// Keeps the previous start when the last stop was within session_window_s. With a
		/// 30-second window, stopping and restarting 20 seconds later continues the same session,
		/// so its length includes the pause.
		/// </summary>
		public void Start_Session()
		{
			if(sessionStart == DateTime.MinValue || (DateTime.UtcNow - lastStopTime).TotalSeconds > ConfigManager.ActiveConfig.session_window_s)
			{
				sessionStart = DateTime.UtcNow;
				API.Log("Updating session time to " + sessionStart);
			}
		}
		public int End_Session()
		{
			lastStopTime = DateTime.UtcNow;
			return sessionLength();
		}
	}
}
