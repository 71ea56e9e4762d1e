using System.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using LitJson;

namespace VELTAVIK
{
	public delegate void NewSessionEvent();

	public enum SendResult
	{
		STORED,
		TRANSMITTED,
		FAILED
	}

    public class VELTAVIKHelper
    {
		public delegate void SetPlayerPrefsDelegate(string str, string value);
		public delegate string GetPlayerPrefsDelegate(string str);
		public delegate bool HasKeyPlayerPrefsDelegate(string str);
		public delegate void DeleteKeyDelegate(string str);

		private static Action<string> _logger;
		private static Action<string> _errLogger;
		private static NewSessionEvent newSessionEvent = null;

		public static SetPlayerPrefsDelegate set_playerprefs = null;
		public static GetPlayerPrefsDelegate get_playerprefs = null;
		public static HasKeyPlayerPrefsDelegate has_key = null;
		public static DeleteKeyDelegate delete_key = null;

		public SendResult r;

        private InitializeAPI api;
        private Metric metric;
		System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
		private System.Threading.Thread transmissionThread;
		private volatile bool stopSending;

		private string key;
		private string version;
		private Dictionary<string, string> info;
		private WifiDelegate wifiCheckFunction;

		private bool sessionActive;

		public static string DEBUG_LAST_STRING_SENT { set { last_string_sent = value; } }
		private static string last_string_sent;

		public static Action<string> logger
		{
			get
			{
				return _logger;
			}
			set
			{
				// Don't reference ourselves since it would cause a stack overflow if someone could update the logger.
				if(value != Log && value != LogError)
					_logger = value;
			}
		}
		public static Action<string> errLogger
		{
			get
			{
				return _errLogger;
			}
			set
			{
				// Don't reference ourselves since it would cause a stack overflow if someone could update the error logger.
				if(value != Log && value != LogError)
					_errLogger = value;
			}
		}
		public Error LastError { get; private set; }

		/// <summary>
		/// Registers the exporter once per process so LitJson writes Dictionary&lt;string,
		/// object&gt; payloads as plain JSON objects, property by property.
		/// </summary>
		static VELTAVIKHelper()
		{
			JsonMapper.RegisterExporter< Dictionary<string, object> >(ExportDictionary);
		}

		/// <summary>
		/// Construction only builds the API and event store. No network traffic happens until
		/// StartSession or ProcessEvents. Any validation failure is kept in LastError instead of
		/// being thrown.
		/// </summary>
		public VELTAVIKHelper(string host, string key, string version, Dictionary<string, string> info, WifiDelegate wifiFcn = null)
		{
			Log("VELTAVIKHelper() ServerReachable = false");
			ServerReachable = false;
			// Server.BASE_URL is static, so the most recently constructed helper decides the host
			// for every instance.
			ConnectToServer(host);
			this.key = key;
			this.version = version;
			this.info = info;
			this.wifiCheckFunction = wifiFcn;
			// If this returns an error, api and metric stay null, and members that dereference
			// them (SessionID, DeviceID, EventsInQueue) will throw.
			LastError = InitSession();
		}

		public VELTAVIKHelper(string key, string version, Dictionary<string, string> info, WifiDelegate wifiFcn) : this("http://analytics.example", key, version, info, wifiFcn)
		{

		}

		private static void ExportDictionary(Dictionary<string, object> d, JsonWriter w)
		{
			w.WriteObjectStart();
			foreach(KeyValuePair<string, object> pair in d)
			{
				w.WritePropertyName(pair.Key);
				w.WritePropertyValue(pair.Value);
			}
			w.WriteObjectEnd();
		}

		/// <summary>
		/// Returns the number of events currently queued locally.
		/// </summary>
		public int EventsInQueue
		{
			get { return metric.NumOfflineEvents; }
		}

		/// <summary>
		/// Gets the session identifier.
		/// </summary>
		public string SessionID
		{
			get { return api.ConfigManager.session_id; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the server is currently reachable.
		/// </summary>
		/// <value><c>true</c> if the server is reachable; otherwise, <c>false</c>.</value>
		public bool ServerReachable { get; private set; }

		/// <summary>
		/// Validates the required game info.
		/// </summary>
		/// <param name="info">Info.</param>
		private Error ValidateInfo(Dictionary<string, string> info)
		{
			if(!info.ContainsKey("applicationDataRoot"))
				return Error.MISSING_DATA_ROOT;
			if(!info.ContainsKey("deviceUID"))
				return Error.MISSING_UID;
			// The whole value must be at least 32 hex digits or dashes. For example, "id-" followed
			// by 32 hex digits does not pass.
			if(!Regex.IsMatch(info["deviceUID"], "^[a-fA-F0-9-]{32,}$"))
				return Error.BAD_UID;
			return Error.OK;
		}

		/// <summary>
		/// Initializes the session.
		/// </summary>
		/// <returns>The resulting error code.</returns>
		private Error InitSession()
		{
			// A non-null api means an earlier call already succeeded. StartSession treats this
			// result as success, so the constructor and StartSession can both call this method.
			if(this.api != null)
				return Error.SESSION_ALREADY_STARTED;
			if(this.key == null)
				return Error.MISSING_KEY;
			if(this.version == null)
				return Error.MISSING_VERSION;
			Error err;
			if((err = ValidateInfo(info)) != Error.OK)
				return err;
			this.api = new InitializeAPI(key, version, info);
            Log ("Data Root: " + info ["applicationDataRoot"]);
            // The salted ID is passed here because InitializeAPI has already replaced deviceUID in
            // the shared platform info with its hash.
            metric = new Metric(info["applicationDataRoot"], this.DeviceID, this.api);
			return Error.OK;

		}
        

		/// <summary>
		/// Start, or restart, a session with the server.
		/// </summary>
		/// <returns>The resulting error code.</returns>
		private Error AttemptConnection()
		{
            Error e;
            try
            {
                // Connection failures are reported as error codes. Only the exception types below
                // are translated; any other exception propagates to the caller.
                api.Initialize(metric);
                if (api.Authenticated)
                    e = Error.OK;
                else
                    e = Error.AUTHENTICATION_FAILED;
            }

            catch (UnauthorizedAccessException)
            {
                e = Error.BAD_DATA_ROOT;
            }
            catch (DirectoryNotFoundException)
            {
                e = Error.BAD_DATA_ROOT;
            }
            catch (System.Net.WebException)
            {
                e = Error.UNREACHABLE;
            }
            
            Log("Attempt connection returned = " + e);
			if (e == Error.OK)
            {
				Log("VELTAVIKHelper::AttemptConnection() ServerReachable = true");
				ServerReachable = true;
                // On success the backoff resets to its minimum. On failure it doubles, which
                // ProcessEvents honours through metric.Waiting.
                metric.ClearRetryDelay();
            }
			else
            {
				Log("VELTAVIKHelper::AttemptConnection() ServerReachable = false");
				ServerReachable = false;
                metric.SetRetryDelay();
            }
			return e;

        }

		/// <summary>
		/// Called on game startup by the game; it the caller's responsibility to ensure this is done only once.
		/// </summary>
		public Error StartSession()
		{
            Log("Starting session");
			// The flag is set before initialization runs, so a second StartSession returns at once
			// while this one runs. A failed start clears it again.
			if(sessionActive)
				return Error.SESSION_ALREADY_STARTED;
			sessionActive = true;
			Error e = InitSession();
			if(e == Error.OK || e == Error.SESSION_ALREADY_STARTED)
			{
				e = Error.OK;
                // Start_Session runs before the connection attempt, so the session timer is set
                // with the default config's session window rather than the one returned by the
                // server.
                api.Start_Session();
				Log("Sending Send General event");
				AttemptConnection();
				// The connection result is ignored here. app_start is always queued locally and is
				// retried later if the server was unreachable.
				SendGeneralEvent("app_start");
			}
			else
				sessionActive = false;
            Log("StartSession complete!");
			return e;
		}

		/// <summary>
		/// Called on game session ending by the game; it the caller's responsibility to ensure this is done only once.
		/// </summary>
		public void StopSession()
		{
			if(!sessionActive)
				return;
			sessionActive = false;
			// app_stop is queued first, then a forced flush tries to send it along with everything
			// else that is still pending.
			SendGeneralEvent("app_stop");
			ProcessEvents(true);
			// Waits at most wait_for_completion_timeout_ms. Any events left unsent stay in the
			// event file for the next run.
			WaitForCompletion();
            metric.DumpEvents();
			api.End_Session();
			Log("VELTAVIKHelper::StopSession() ServerReachable = false");
			ServerReachable = false;
			Log(String.Format("Session playtime: {0}", api.sessionLength()));
			// Attribute tracking is static and shared by all helper instances, so stopping one
			// session clears the tracked objects and types for every instance.
			AttributeManager.Reset();
		}


		/// <summary>
		/// Attempts to send any logged events, if too much time has passed or if forced; otherwise, waits for a batch to collect.
		/// </summary>
		/// <param name="force">May not send an event batch if the number of collected events is low and the server timeout has not been reached, unless forced.</param>
		public void ProcessEvents(bool force = false)
		{
			Log("Process Events() force = " + force);
			if(api == null)
            {
                Log("Quit because API is null");
                return;
            }
			// At most one transmission thread runs at a time. New events only get queued while a
			// send is in progress.
			if(transmissionThread != null && transmissionThread.IsAlive)
                {
                    Log("Quit because we're already transmitting");
                    return;
                }
			ConfigurationManager manager = api.ConfigManager;
			manager.CheckWifi();
			if(!manager.ActiveConfig.send_events)
			{
				Log("Quit because active config says don't send events");
				return;
			}
			// During a backoff delay even a forced flush is skipped, so StopSession can end with
			// events still queued.
			if(metric.Waiting)
            {
                Log("Quit because metric.Waiting = true");
				return;
            }
			// Below the batch size nothing is sent unless forced. For example, with a batch size
			// of 10 and 7 queued events, the events wait.
			if(EventsInQueue < manager.ActiveConfig.message_batch_size && !force)
			{
				Log("Quit because not enough messages batched. Need " + manager.ActiveConfig.message_batch_size + ", have " + EventsInQueue);

				return;
			}
            Log("All checks passed, starting process events thread");

			// If there's no transmission thread serving events transmit one now
			transmissionThread = new System.Threading.Thread(ProcessEventsThread);
			// Reset before Start so that a stop flag left over from the previous thread cannot end
			// the new one immediately.
			stopSending = false;
			transmissionThread.Start(this);
		}

		/// <summary>
		/// A wrapper to permit threaded processing, since the server may be slow or timeouts may occur.
		/// </summary>
		/// <param name="obj">VELTAVIKHelper object.</param>
		private static void ProcessEventsThread(object obj)
		{
			// The thread reads and writes ServerReachable and LastError on the helper while the
			// game thread may be calling into the same object.
			VELTAVIKHelper mHelper = obj as VELTAVIKHelper;
			if(mHelper == null)
				// Ensure we have an VELTAVIKHelper
				return;
			// The loop keeps sending full batches until a send fails or fewer than one batch
			// remains. A forced partial batch is sent once and then the loop stops.
			while(!mHelper.stopSending)
			{
				ConfigurationManager manager = mHelper.api.ConfigManager;
				if(!mHelper.ServerReachable)
				{
					// Our configuration manager should be told server is OK before calling ProcessEventBatch()
					mHelper.LastError = mHelper.AttemptConnection();
					if(mHelper.LastError != Error.OK)
						break;
				}
				if(!manager.ActiveConfig.send_events)
					break;
				// Transmit any events, doing HTTP POSTS if needed
				mHelper.LastError = mHelper.metric.ProcessEventBatch(manager.ActiveConfig.message_batch_size, mHelper.SessionID);
				if(mHelper.LastError == Error.UNREACHABLE)
					mHelper.ServerReachable = false;
				// Any error ends the thread. The next ProcessEvents call decides whether to retry,
				// subject to the backoff.
				mHelper.stopSending = (mHelper.LastError != Error.OK || !mHelper.metric.HasBatch(manager.ActiveConfig.message_batch_size));
			}
		}

        /// <summary>
        /// Registers a general game event and attempts to send events if need be. Can register app_start, app_stop, and custom events.
        /// </summary>
        /// <param name="evtName">The event name.</param>
		public void SendGeneralEvent(string evtName, object[] itemsToInclude = null, Dictionary<string, object> extras = null)
		{
			if(api == null)
			{
				LogError("No API, won't collect events");
				// No API means this isn't initialized, so we can't collect events
				return;
			}
			ConfigurationManager manager = api.ConfigManager;
			if(manager == null || !manager.ActiveConfig.collect_events)
			{
                Log("Skipping collection of event " + evtName + " because collect_events is false");
				// Active Config says not to.
				return;
			}

			if(itemsToInclude != null)
			{
				// Objects are tracked only while this one event is encoded, so their attributes
				// appear in this event alone. Null entries are skipped.
				foreach(object item in itemsToInclude)
				{
					if(item != null)
					{
						AttributeManager.ManageObject(item);
					}
				}
			}

			try
			{
				sw.Reset();
				sw.Start();
				string encodedArguments = AttributeManager.GetEventData(evtName, extras);
			
				// Log these attributes to all metric consumers
				sw.Stop();
				Log("Encoding event " + evtName + " took " + sw.ElapsedMilliseconds + " ms");
				try {
					// The time spent encoding is stored with the event and later summarized per event
					// name by Metric.
					metric.RecordGeneralEvent(evtName, encodedArguments, sw.ElapsedMilliseconds);
				} catch(ObjectDisposedException e) {
					LogError("Caught disposed exception " + e.ToString());
				}
			}
			finally
			{
				// The objects are released also when building the event threw
				if(itemsToInclude != null)
				{
					foreach(object item in itemsToInclude)
					{
						if(item != null)
						{
							AttributeManager.RemoveObject(item);
						}
					}
				}
			}

			// Finally, send the event if need be
			ProcessEvents();
		}

		/// <summary>
		/// Gets the unique device identifier.
		/// </summary>
		/// <value>The device identifier.</value>
		public string DeviceID
		{
			get { return api.deviceID; }
		}

		/// <summary>
		/// Connects to a particular server
		/// </summary>
		/// <param name="url">URL -may be null except to reset.</param>
		private void ConnectToServer(string url)
		{
			// The value is static and shared. Every helper instance posts to the last URL set.
			Server.BASE_URL = url;
		}

		/// <summary>
		/// Wrapper for using the logger for debugging
		/// </summary>
		/// <param name="str">String.</param>
		public static void Log(String str)
		{
			if(logger != null) {
				logger("VELTAVIK: " + str);
			}
		}

		public static void LogError(String str)
		{
			if(errLogger != null) {
				errLogger("VELTAVIK: " + str);
			}
		}

		public void TrackObject(object o)
		{
			AttributeManager.ManageObject (o);
		}
		
		public void UntrackObject(object o)
		{
			AttributeManager.RemoveObject (o);
		}

		public void TrackType(Type t)
		{
			AttributeManager.ManageType (t);
		}
		
		public void UntrackType(Type t)
		{
			AttributeManager.RemoveType (t);
		}

		public void WaitForCompletion()
		{
			if(transmissionThread != null)
			{
				// After the timeout the thread may still be running, so it stays referenced and
				// ProcessEvents' IsAlive check still sees it.
				if(transmissionThread.Join (api.ConfigManager.ActiveConfig.wait_for_completion_timeout_ms))
					transmissionThread = null;
			}
		}

		public Dictionary<string, object> GetDictionary(object obj)
		{
			return AttributeManager.GetObjectDictionary (obj);
		}
	}
}
