using System;
using System.Collections.Generic;
using System.IO;
using LitJson;

namespace VELTAVIK
{
	/// <summary>
	/// This object manages storage, bucketing, and sending of metrics to the server.
	/// Note that the manager presents no threading of its own; that must happen externally.
	/// </summary>
	internal class Metric
	{
        private Dictionary<string, MetricTracker> event_log = new Dictionary<string, MetricTracker>();

		private string eventListData = string.Empty;
		private int eventListDataCount;

        private List<VELTAVIK.Events.General> eventList = new List<VELTAVIK.Events.General> ();
		private string log_filepath;
        private string blacklist_filepath;

		private InitializeAPI api;
        private int lastEventsSent { set { lastEventsSentCount = value; } }
        private int lastEventsSentCount;

        private DateTime nextRetry = DateTime.MinValue;
        private float delayCount = MIN_DELAY;
        private const float MIN_DELAY = 2.0f;
        
        public Metric(string dataRoot, string uid, InitializeAPI api)
        {

            this.api = api;
            this.lastEventsSent = 0;
			// Cache stored events
            log_filepath = dataRoot + "/eventlog.txt";
            blacklist_filepath = dataRoot + "/blacklist.txt";
			// The queue is written synchronously on process exit so events recorded since the last
			// save are not lost.
			System.AppDomain.CurrentDomain.ProcessExit += new EventHandler(EnsureWriteCompleted);

            LoadEvents();
        }

        public bool Waiting
        {
            get
            {
                VELTAVIKHelper.Log(string.Format("now = {0} nextRetry = {1}", DateTime.Now, nextRetry));
                // The wait uses local time. It is false whenever nextRetry is MinValue, meaning no
                // backoff is pending.
                return DateTime.Now < nextRetry;
            }
        }

		public int NumOfflineEvents => eventList.Count;

		public void SetRetryDelay()
        {
            Configuration conf = api.ConfigManager.ActiveConfig;
            if (delayCount < conf.min_retry_time_s)
                delayCount = conf.min_retry_time_s;
            VELTAVIKHelper.Log("Next retry in " + delayCount + " seconds");
            // The delay doubles and is capped: 2, 4, 8, ... up to max_retry_time_s (120 by default) between attempts.
            nextRetry = DateTime.Now.AddSeconds(delayCount);
            delayCount *= 2f;
            if (delayCount > conf.max_retry_time_s){
                delayCount = conf.max_retry_time_s;        
            }
        }
        public void ClearRetryDelay()
        {
            // If no retry is scheduled, delayCount is left as is. Only a real reset puts it back
            // to min_retry_time_s.
            if(nextRetry == DateTime.MinValue)
            {
                 //no need to clear what was already cleared
                return;
            }
            nextRetry = DateTime.MinValue;
            delayCount = api.ConfigManager.ActiveConfig.min_retry_time_s;
            VELTAVIKHelper.Log("Clearing retry delay");
        }

        /// <summary>
        /// Ensures the write of offline events is completed synchronously (otherwise dies)
        /// </summary>
        private void EnsureWriteCompleted(object sender, EventArgs e)
        {
            VELTAVIKHelper.Log("In Ensure Write Completed");
            SaveEvents();
        }



        /// <summary>
        /// Purges the list of offline events
        /// </summary>
        public void PurgeOfflineEvents()
        {
            eventList = new List<VELTAVIK.Events.General> ();
            CacheEventListData();
            SaveEvents();
        }

		/// <summary>
		/// Determines whether there's enough data to make a network transmission.
		/// </summary>
		/// <returns><c>true</c> if has item; otherwise, <c>false</c>.</returns>
		public bool HasBatch(int batchSize)
		{
			return (this.eventList.Count >= batchSize);
		}


		/// <summary>
		/// Processes a batch of event up to event_batch_size in length.
		/// </summary>
		public Error ProcessEventBatch(int batchSize, string sessionKey)
		{
            lastEventsSent = 0;
			// Sends the oldest events first. At most batchSize events go out per call.
			int numberToGet = Math.Min(batchSize, eventList.Count);

			if(numberToGet == 0)
				return Error.OK;
			
            List<VELTAVIK.Events.General> currentMetric = eventList.GetRange(0, numberToGet);
			
			if(currentMetric == null)
				// There are no events to do anything with, so exit this function
				return Error.OK;

            // Transmit. If successful, remove from transmission queue.
            string response = _SendGeneralEvents(currentMetric, sessionKey);

            // Check for error
            if (response == null || response != "{}")
            {
                SetRetryDelay();
                return Error.UNREACHABLE;
            }
            lastEventsSent = numberToGet;
            // Lock around updates to the array as a whole since it's accessed across a number of threads
            lock(eventList)
            {
                // If we should have transmitted more events than the list has, then something is amiss.
				if(numberToGet > eventList.Count)
				{
					VELTAVIKHelper.LogError("Warning: " + numberToGet + " events was greater than list length of " + eventList.Count);
					numberToGet = eventList.Count;
				}
				// Clear out the list in locked fashion so no other thread can read or write to them.
				try
				{
					eventList.RemoveRange (0, numberToGet);
				}
                catch(ArgumentException e)
                {
                    VELTAVIKHelper.LogError("Exception while removing events: " + e);
                    eventList.Clear();
                }
                
            }
			CacheEventListData();
            ClearRetryDelay();
			// Update our saved events again
			SaveEvents ();
			return Error.OK;
		}

		public void DumpEvents()
		{
            foreach(var metric in event_log)
            {
                VELTAVIKHelper.Log("Event " + metric.Key + " " + metric.Value);
            }
		}
		/// <summary>
		/// Load the events from the file at log_filepath
		/// </summary>
		private void LoadEvents()
		{
			lock (eventList) {
				try {
					VELTAVIKHelper.Log ("Loading events from " + log_filepath);
					using (StreamReader reader = new StreamReader (log_filepath)) {
						string str = reader.ReadToEnd ();
						reader.Close ();
                        try
                        {
                            // A corrupt file discards the whole stored queue rather than keeping
                            // part of it.
                            eventList = JsonMapper.ToObject<List<VELTAVIK.Events.General>>(str);
                        }
                        catch(JsonException e)
                        {
                            VELTAVIKHelper.LogError("Exception " + e + " while loading events, purging event file");
                            PurgeOfflineEvents();
                        }
                        if (eventList == null)
                            eventList = new List<VELTAVIK.Events.General>();
                        CacheEventListData();
						VELTAVIKHelper.Log ("Loaded " + eventList.Count + " events from previous run");
					}
				} catch (DirectoryNotFoundException) {
					VELTAVIKHelper.Log ("Event list file not found, skipping load");
				} catch (FileNotFoundException) {
					VELTAVIKHelper.Log ("Event list file not found, skipping load");
				} catch (System.IO.IsolatedStorage.IsolatedStorageException) {
					VELTAVIKHelper.Log ("Event list file not found, skipping load");
				}
			}
		}

		private void SaveEvents()
		{
			// The file is overwritten with the cached JSON, not re-serialized, so it reflects the
			// most recent CacheEventListData call.
			using (StreamWriter writer = new StreamWriter (log_filepath, false))
			{
				writer.Write (eventListData);
				writer.Flush ();
				writer.Close ();
			}
		}

		/// <summary>
		/// Records a general event.
		/// </summary>
		/// <param name="name">Event name.</param>
		/// <param name="jsonMetaData">Json meta data describing event.</param>
        public VELTAVIK.Events.General RecordGeneralEvent(string name, string jsonMetaData, long encodeTime)
        {
            VELTAVIKHelper.DEBUG_LAST_STRING_SENT = jsonMetaData;
            VELTAVIK.Events.General newMetric = new VELTAVIK.Events.General(name, jsonMetaData, encodeTime);
            lock(eventList)
            {
                eventList.Add(newMetric);
            }
            CacheEventListData();
            // The whole queue is rewritten on every event, so each record costs one full file
            // write.
            SaveEvents(); // This is responsible for events that need to be persistent at any given time
            return newMetric;
        }

		/// <summary>
		/// Caches the printed JSON data for the metric so we don't pay for multiple serializations.
		/// </summary>
		private void CacheEventListData()
		{
			int storedItems = api.ConfigManager.ActiveConfig.event_storage_limit;
			lock(eventList)
			{
				// Only the newest event_storage_limit events are persisted. For example, with a
				// limit of 100 and 150 queued, events 51 to 150 are written, while the in-memory
				// list still holds all 150.
				if(storedItems > eventList.Count)
					storedItems = eventList.Count;
				VELTAVIKHelper.Log("Saving event data");
				eventListData = JsonMapper.ToJson(eventList.GetRange(eventList.Count - storedItems,storedItems));
				eventListDataCount = storedItems;
			}
		}

        /// <summary>
        /// Adds a new record to our metric history of events. Not directly visible to the game.
        /// </summary>
        /// <param name="evt">Evt.</param>
        private void AddLoggingMetric(VELTAVIK.Events.General evt)
        {
            if (!event_log.ContainsKey(evt.Name))
                event_log.Add(evt.Name, new MetricTracker());
            // The statistics grow with each send attempt, including failed ones, so events that
            // are retried are counted more than once.
            event_log[evt.Name].Track(evt.Value.Length, evt.EncodeTime);
        }

        /// <summary>
        /// Internal function for sending a general event.
        /// </summary>
        /// <returns>The server response.</returns>
        /// <param name="events">Events.</param>
        private string _SendGeneralEvents(List<VELTAVIK.Events.General> events, string sessionKey)
        {
            List<Dictionary<string, object>> eventObjects = new List<Dictionary<string, object>> ();
            Dictionary<string, object> obj;
            foreach(VELTAVIK.Events.General e in events)
            {
				obj = new Dictionary<string, object>();
                obj.Add ("event_name", e.Name);
                obj.Add ("params", e.Value);

                AddLoggingMetric(e);
                eventObjects.Add (obj);
            }
            obj = new Dictionary<string, object>();
            obj.Add ("events", eventObjects);
			obj.Add ("session_id", sessionKey);
            return Server.PostEvent ("/general_metrics", obj);
		}
	}
}
