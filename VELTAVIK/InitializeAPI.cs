/*
 * Builds and authenticates an analytics session for one device. The constructor stores the key and
 * version, replaces the platform's deviceUID with a hex SHA-256 hash of the ID and key, and
 * registers itself for attribute tracking. Initialize keeps the Metric and calls Authenticate,
 * which posts the session data to /api_sessions. HandleResponse then sets Authenticated and may
 * swap in a configuration parsed from the reply. Session timing lives in static fields shared by
 * all instances.
 */
using System.Collections.Generic;
using System;
using System.Security.Cryptography;
using LitJson;
using System.Text;
using System.Runtime.Remoting.Metadata.W3cXsd2001;

namespace VELTAVIK
{
	internal class InitializeAPI
	{
		// Permanent strings
		private string GAME_VER;
		private string API_Key;
		private string saltedID;
		private ConfigurationManager cManager = new ConfigurationManager();

        private Metric metric;
        public static DateTime sessionStart = DateTime.MinValue;
        private static DateTime lastStopTime = DateTime.MinValue;

        public InitializeAPI (string API_Key, string version, Dictionary<string, string> platform)
		{	
			this.API_Key = API_Key;
			this.GAME_VER = version;
            PlatformStats = platform;
            CreateSaltedID ();
            // The API object is itself tracked, so its [VELTAVIKData] members, such as sessionLength,
            // are included in every event's attributes.
            AttributeManager.ManageObject (this);

        }

		/// <summary>
		/// Static and the same dictionary object the caller passed in, so CreateSaltedID's write
		/// also changes the caller's dictionary, and a later instance replaces it for all.
		/// </summary>
		public static Dictionary<string, string> PlatformStats
		{
			get;
			private set;
		}

		[VELTAVIKData]
		public int sessionLength()
		{
			// Before Start_Session has run, the result is 0. Otherwise the elapsed time is rounded
			// to whole seconds, so 90.6 s gives 91.
			if(sessionStart != DateTime.MinValue)
				return (int)Math.Round((DateTime.UtcNow - sessionStart).TotalSeconds);
			return 0;
		}

		public string deviceID
		{
			get { 
				string r = null;
				PlatformStats.TryGetValue ("deviceUID", out r);
				return r;
			}
		}

		/// <summary>
		/// Replaces the device ID with a salted hash of itself and the API key.
		/// </summary>
		private void  CreateSaltedID()
		{
		
			string temp_dInfo = string.Empty;
			PlatformStats.TryGetValue ("deviceUID", out temp_dInfo);
			// A missing deviceUID leaves temp_dInfo null, which concatenates as empty, so only ":"
			// plus the key is hashed.
			temp_dInfo = temp_dInfo +":"+ API_Key;
			byte[] buf_dInfo = Encoding.UTF8.GetBytes (temp_dInfo);
			byte[] byte_saltedDevID = new SHA256Managed ().ComputeHash (buf_dInfo);
			// The 32-byte digest becomes a 64-character hex string.
			saltedID = new SoapHexBinary (byte_saltedDevID).ToString ();
            VELTAVIKHelper.Log ("Salted ID is " + saltedID);
			// From here on, deviceID and the device_ID that Authenticate posts both give this
			// hash, not the raw ID.
			PlatformStats["deviceUID"] = saltedID;
		}

		public bool Authenticated { get; private set; }

        private static void FloatExporter(float f, JsonWriter w)
        {
            w.Write( (double)f);
        }

		public ConfigurationManager ConfigManager
		{
			get { return cManager; }
		}

		/// <summary>
		/// Startup.
		/// </summary>
		/// <returns><c>true</c>, if authenticated successfully, <c>false</c> otherwise.</returns>
		public bool Initialize(Metric metric)
		{
            this.metric = metric;
			return Authenticate();
		}

        static InitializeAPI ()
		{
            // Runs once, before first use of the type, so LitJson writes every float as a double.
            JsonMapper.RegisterExporter<float>(FloatExporter);
			ErrorResponse errorResponse = new ErrorResponse();
			Events.General gen = new Events.General();
		}

		/// <summary>
		/// Initializes the session.
		/// </summary>
		/// <returns><c>true</c>, if session was initialized, <c>false</c> otherwise.</returns>
		public bool Authenticate()
		{
			Dictionary<string, object> session = new Dictionary<string, object>();
			session.Add("api_key", API_Key);
			session.Add("game_ver", GAME_VER);
            session.Add("device_ID", this.deviceID);
            session.Add("platform", PlatformStats);

            string rVal = Server.PostEvent ("/api_sessions", session);
            HandleResponse(rVal);
			return Authenticated;
		}
        private class ErrorResponse
        {
            public string error;
        }

        private void HandleResponse(string response)
        {
            VELTAVIKHelper.Log("Auth response :" + response);
            ErrorResponse errorResponse = new ErrorResponse();
            try
            {
                // A null response, which means no reply, is a network failure and is reported
                // below.
                if(response != null)
                    errorResponse = JsonMapper.ToObject<ErrorResponse>(response);
            }
            catch(JsonException)
            {
                // A reply that cannot be mapped to ErrorResponse is taken as a success body, not
                // an error.
                VELTAVIKHelper.Log("reponse wasn't an error, we're good");
            }
            finally
            {
                if(errorResponse == null)
                    errorResponse = new ErrorResponse();
            }

            if(response == null)
            {
                // No reply at all is a network failure, which AttemptConnection reports as UNREACHABLE.
                Authenticated = false;
                throw new System.Net.WebException("No reply to authentication");
            }
            // Success means no error field or an empty one, so a reply of "{}" authenticates.
            if(!string.IsNullOrEmpty(errorResponse.error))
            {
                Authenticated = false;
                VELTAVIKHelper.LogError("Authenticate failed : " + errorResponse.error);
            }
            else
            {
                Authenticated = true;
                ConfigurationManager tmpConfigManager = ConfigurationManager.HandleResponse(response);
                // A null parse keeps the current configuration.
                if(tmpConfigManager != null)
                    cManager = tmpConfigManager;
            }
        }

        public void Start_Session()
		{
			// Reuses the old start when the last stop is recent. With a 30 s window, a stop at
			// 12:00:00 and a restart at 12:00:20 keeps the start. A restart at 12:01:00 resets it.
			if(sessionStart == DateTime.MinValue || (DateTime.UtcNow - lastStopTime).TotalSeconds > cManager.ActiveConfig.session_window_s)
			{
				// Schedule session timer
				sessionStart = DateTime.UtcNow;
				VELTAVIKHelper.Log ("Updating session time to " + sessionStart);

			}
		}

        public int End_Session()
        {
			lastStopTime = DateTime.UtcNow;
			DestroySession();
            // sessionStart is not cleared, so this includes time from a start that Start_Session
            // carried over.
            return sessionLength();
        }

		private void DestroySession()
		{
            // After this, sessionLength no longer appears in event attributes.
            AttributeManager.RemoveObject(this);
		}
	}
}
