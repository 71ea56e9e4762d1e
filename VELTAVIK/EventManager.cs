/*
 * Keeps the queue of recorded events, mirrors it to eventlog.txt under the data root, and sends it
 * to the server in batches. Every change to the queue is followed by CacheEventListData, which
 * serializes the newest entries, and then SaveEvents, which overwrites the file with that cached
 * text. The file is also written once more at process exit. A failed send starts an exponential
 * back-off that Waiting reports, and a successful send removes the sent prefix and clears the
 * back-off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using VELTAVIK.Events;
using System.IO.IsolatedStorage;

namespace VELTAVIK
{
	internal class EventManager
	{
		private string log_filepath;
		private Dictionary<string,MetricTracker> event_log = new Dictionary<string, MetricTracker>();
		List<General> eventList = new List<General>();
		string eventListData = string.Empty;

		private Session session;

		private const float MIN_DELAY = 2.0f;
		private DateTime nextRetry = DateTime.MinValue;
		private float delayCount = MIN_DELAY;


		public EventManager(string dataRoot,string uid,Session session)
		{
			this.session = session;
			log_filepath = dataRoot+"/eventlog.txt";
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(EnsureWriteCompleted); 
			LoadEvents();
		}

		/// <summary>
		/// False while no retry is pending, because nextRetry then holds DateTime.MinValue.
		/// </summary>
		public bool Waiting{
			get 
			{
				API.Log("now = " + DateTime.Now + " nextRetry = " + nextRetry);
				return DateTime.Now < nextRetry;
			}
		}

		public int NumOfflineEvents{
			get {return eventList.Count;}
		}
		/// <summary>
		/// Schedules the next retry and doubles the delay, bounded by the active configuration.
		/// With min 5 and max 60, the waits run 5, 10, 20, 40, 60, 60 seconds, since the starting
		/// value of 2 is first raised to the minimum.
		/// </summary>
		public void SetRetryDelay()
		{
			Configuration conf = session.ConfigManager.ActiveConfig;
			if(delayCount < conf.min_retry_time_s) delayCount = conf.min_retry_time_s;
			API.Log("Next retry in " + delayCount + " seconds");
			nextRetry = DateTime.Now.AddSeconds(delayCount);
			delayCount *= 2f;
			if(delayCount > conf.max_retry_time_s) delayCount = conf.max_retry_time_s;
		}

		public void ClearRetryDelay()
		{
			// There is nothing to reset when no retry was scheduled.
			if(nextRetry == DateTime.MinValue) return;
			nextRetry = DateTime.MinValue;
			delayCount = session.ConfigManager.ActiveConfig.min_retry_time_s;
			API.Log("Clearing retry delay");
		}
		void EnsureWriteCompleted (object sender, EventArgs e)
		{
			SaveEvents();
		}
		public void PurgeOfflineEvents()
		{
			eventList = new List<General>();
			CacheEventListData();
			SaveEvents();
			
		}
		public bool HasBatch(int batchSize)
		{
			return eventList.Count >= batchSize;
		}
		/// <summary>
		/// Blacklist filtering runs first and may rewrite event parameters as well as remove
		/// events. Only the oldest batchSize events are then sent.
		/// </summary>
		public Error ProcessEventBatch(int batchSize, string sessionKey)
		{
			eventList.RemoveAll(session.ConfigManager.IsBlacklisted);

			int count = Math.Min(batchSize, eventList.Count);
			if(count == 0) return Error.OK;
			
			List<General> sending_events = eventList.GetRange(0,count);
			if(sending_events == null)return Error.OK;
			
			string response = _SendGeneralEvents (sending_events,sessionKey);
			switch(response)
			{
			// Only the literal reply "{}" counts as success. Any other text, or null from a
			// network error, takes the retry path.
			case "{}":
			{
					lock(eventList)
					{
						try
						{
						// The list may have shrunk while the request was in flight, for example
						// through PurgeOfflineEvents, so the count is clamped before the sent
						// prefix is removed.
						if(count > eventList.Count) 
						{
							API.LogError ("Warning: " + count + " events was greater than list length of " + eventList.Count);
							count = eventList.Count;
						}
						eventList.RemoveRange(0,count);
						}
						catch(ArgumentException e) {
							API.LogError ("Exception while removing events: " + e);
							eventList.Clear();
						}
					}
					CacheEventListData();
					ClearRetryDelay();
					SaveEvents();
					return Error.OK;
			} 
			default:
			//server was unreachable
			SetRetryDelay();
			break;
			}
			return Error.UNREACHABLE;
		}
		public void DumpEvents()
		{
			foreach(KeyValuePair<string,MetricTracker> metric in event_log)
				API.Log("Event " + metric.Key + " " + metric.Value);
		}
		/// <summary>
		/// A missing file means there are no saved events. Unreadable JSON empties the queue and
		/// overwrites the file.
		/// </summary>
		private void LoadEvents()
		{
			lock(eventList)
			{
			try
			{
				API.Log("Loading events from " + log_filepath);
				using(StreamReader infile = new StreamReader(log_filepath)) 
				{
					string json = infile.ReadToEnd();
					infile.Close();
					try
					{
					eventList = JsonMapper.ToObject<List<General>> (json);
					}
					catch(JsonException e)
					{
						API.LogError("Exception " + e + " while loading events, purging event file");
						PurgeOfflineEvents();
					}
					if(eventList == null) eventList = new List<General>();
					CacheEventListData();
					API.Log("Loaded " + eventList.Count + " events from previous run");
				}
			}
			catch (DirectoryNotFoundException)
			{
				API.Log("Event list file not found, skipping load");
			}
			catch (FileNotFoundException)
			{
				API.Log("Event list file not found, skipping load");
			}
			catch (IsolatedStorageException)
			{
				API.Log("Event list file not found, skipping load");
			}
			}
		}

		/// <summary>
		/// Writes the cached text rather than the live list, so callers must call
		/// CacheEventListData first. Any I/O failure is logged and swallowed.
		/// </summary>
		private void SaveEvents()
		{
			try
			{
			using(StreamWriter outfile = new StreamWriter(log_filepath, false))
			{
				outfile.Write(eventListData);
				outfile.Flush();
				outfile.Close();
			}
			}
			catch(UnauthorizedAccessException e)
			{
				API.LogError("UnauthorizedAccessException while saving events " + e.Message);
			}
			catch(ArgumentException e)
			{
				API.LogError("ArgumentException while saving events " + e.Message);
			}
			catch(DirectoryNotFoundException e)
			{
				API.LogError("DirectoryNotFoundException while saving events " + e.Message);
			}
			catch(IOException e)
			{
				API.LogError("IOException while saving events " + e.Message);
			}
			catch(System.Security.SecurityException e)
			{
				API.LogError("SecurityException while saving events " + e.Message);
			}
			catch(ObjectDisposedException e)
			{
				API.LogError("ObjectDisposedException while saving events " + e.Message);
			}
			catch(NotSupportedException e)
			{
				API.LogError("NotSupportedException while saving events " + e.Message);
			}
		}
		public General RecordGeneralEvent(string name, string jsonMetaData, Int64 encodeTime)
		{
			API.DEBUG_LAST_STRING_SENT = jsonMetaData;
			General gen = new General (name,jsonMetaData,encodeTime);
			lock(eventList)
			{
				eventList.Add(gen);
			}
			CacheEventListData();
			SaveEvents();
			return gen;
		}
		/// <summary>
		/// Keeps only the newest event_storage_limit entries in the file. With a limit of 100 and
		/// 250 queued events, it serializes positions 150 to 249, while the in-memory queue keeps
		/// all 250.
		/// </summary>
		private void CacheEventListData()
		{	
			int storedItems = session.ConfigManager.ActiveConfig.event_storage_limit;
			lock(eventList)
			{
				if (storedItems > eventList.Count)
					storedItems = eventList.Count;
				eventListData = JsonMapper.ToJson (eventList.GetRange (eventList.Count - storedItems, storedItems));
			}
		}

		private void AddLoggingMetric(Events.General evt)
		{
			if(!event_log.ContainsKey(evt.Name))
				event_log.Add(evt.Name, new MetricTracker());
			// Sizes are counted in characters of the parameter string, not in encoded bytes.
			event_log[evt.Name].Track(evt.Value.Length, evt.EncodeTime);
		}
		/// <summary>
		/// Builds the request body {"events": [{"event_name", "params"}...], "session_id"} and
		/// returns the raw reply text, which is null on a socket error.
		/// </summary>
		private string _SendGeneralEvents(List<General>events,string sessionKey)
		{
			List<Dictionary<string,object>> g = new List<Dictionary<string,object>>();
			foreach(General evt in events)
			{
				Dictionary<string,object> e = new Dictionary<string,object> { {"event_name", evt.Name}, {"params", evt.Value} };
				API.Log("Sending "+evt.Name + " = " + evt.Value);
				AddLoggingMetric(evt);
				g.Add(e);
			}
			
			Dictionary<string,object> data = new Dictionary<string,object> { {"events", g}, {"session_id", sessionKey} };
			
			return Server.PostEvent("/general_metrics", data);
		}
	}
}
