using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using LitJson;

namespace VELTAVIK
{
    public class API
    {
        /// <summary>
        /// Holds only what the setter below receives; nothing in this class reads it.
        /// </summary>
        static string last_string_sent;
        public static string DEBUG_LAST_STRING_SENT { set { last_string_sent = value; } }
        
        static Action<string> _logger = null;
        /// <summary>
        /// Host-supplied sink for informational messages. Log is never called when this is null, so
        /// logging is off by default.
        /// </summary>
        public static Action<string> logger { 
            get { return _logger; } 
            set 
            {  
                // Refuses API.Log and API.LogError themselves, because either would call back into
                // this logger and recurse without end.
                if (value != Log)
                    if (value != LogError)
                        _logger = value; 
            } 
        }
        
        static Action<string> _errLogger = null;
        public static Action<string> errLogger 
        { 
            get { return _errLogger; } 
            // Same guard as logger: assigning Log or LogError here would make LogError call itself
            // forever.
            set 
            {  
                if (value != Log)
                    if (value != LogError)
                        _errLogger = value; 
            } 
        }
        
        /// <summary>
        /// Teaches LitJson to write a string-keyed object dictionary as a JSON object, one property
        /// per entry. Every ToJson call on event data in this library relies on it.
        /// </summary>
        static API()
        {
            JsonMapper.RegisterExporter<Dictionary<string, object>>((Dictionary<string, object> d, JsonWriter w) => {
                w.WriteObjectStart();
                foreach(KeyValuePair<string, object> pair in d )
                {
                    w.WritePropertyName( pair.Key );
                    w.WritePropertyValue( pair.Value );
                }
                w.WriteObjectEnd();
            });
        }
       
        // Public properties
        public Error LastError { get { return _lastError; } private set { _lastError = value; } }
        /// <summary>
        /// Counts the events held in offline storage. ProcessEvents compares this with
        /// message_batch_size to decide whether to send.
        /// </summary>
        public int EventsInQueue { get { return eventManager.NumOfflineEvents; } }
        public string SessionID { get { return session.ConfigManager.session_id; } }
        public bool ServerReachable { get { return reachable; } private set { reachable = value; } }  
        public string DeviceID { get { return session.deviceID; } }

        Session session;

        EventManager eventManager;
        Thread transmissionThread;
        volatile bool stopSending = false;

        /// <summary>
        /// The host is applied before the session exists, so the server base URL is in place before
        /// any request. A failed init is reported only through LastError; the constructor never
        /// throws for it.
        /// </summary>
        public API(string host, string key, string version, Dictionary<string, string> info, WifiDelegate handler = null)
        {
            ServerReachable = false;
            SetHostURL(host);
            this.key = key;
            this.version = version;
            this.info = info;
            // If this is not OK, session and eventManager stay null. StartSession then returns this
            // error, while StopSession, ProcessEvents and the Send methods return early.
            LastError = InitSession(handler);
        }
        
        public API(string key, string version, Dictionary<string, string> info, WifiDelegate wifiFcn ) :
            this( "http://analytics-server.example", key, version, info, wifiFcn ) {}

        string key;
        string version;

        Dictionary<string, string> info;

        Error _lastError = Error.OK;

        bool reachable = false;
        bool sessionActive = false;
        
        Stopwatch eventStopwatch = new Stopwatch();

        Error ValidateInfo(Dictionary<string, string> info)
        {
            if (!info.ContainsKey("applicationDataRoot"))
                return Error.MISSING_DATA_ROOT;
            if (!info.ContainsKey("deviceUID"))
                return Error.MISSING_UID;
            // The whole value must be 32 or more hex digits or dashes. A 36-character GUID passes,
            // the same GUID with extra characters around it does not.
            if (!Regex.IsMatch(info["deviceUID"], "^[a-fA-F0-9-]{32,}$"))
                return Error.BAD_UID;
            return Error.OK;
        }

        /*!
        @method InitSession
        @abstract Validates the key, version and info dictionary and creates the session and event manager
        @discussion The info dictionary must contain 'applicationDataRoot' and a 'deviceUID'
        of at least 32 hexadecimal characters or dashes.
        
        @param handler WifiDelegate The handler passed on to the session
        @return Error OK on success, otherwise the reason the session could not be created
        */
        Error InitSession(WifiDelegate handler)
        {
            // The constructor runs this only once, so this branch only matters if the method is
            // reached again on an instance that already has a session.
            if (session != null)
                return Error.SESSION_ALREADY_STARTED;

            if (key == null)
                return Error.MISSING_KEY;
            if (version == null)
                return Error.MISSING_VERSION;
            
            var validateError = ValidateInfo(info);
            if (validateError != Error.OK)
                return validateError;

            // The event manager takes DeviceID from the session, so the session must be created
            // first.
            session = new Session(key, version, info, handler);
            
            Log("Data Root: " + info["applicationDataRoot"]);
            eventManager = new EventManager(info["applicationDataRoot"], DeviceID, session);

            return Error.OK;
        }

        /// <summary>
        /// Runs on the transmission thread. A bad data root maps to BAD_DATA_ROOT, a network
        /// failure to UNREACHABLE. Any other exception escapes to the catch in ProcessEventsThread.
        /// </summary>
        Error AttemptConnection()
        {
            Error error;

            // Authentication
            try
            {
                session.Initialize();
                if (session.Authenticated)
                    error = Error.OK;
                else
                    error = Error.AUTHENTICATION_FAILED;
            }
            catch (UnauthorizedAccessException)
            {
                error = Error.BAD_DATA_ROOT;
            }
            catch (DirectoryNotFoundException)
            {
                error = Error.BAD_DATA_ROOT;
            }
            catch (WebException)
            {
                error = Error.UNREACHABLE;
            }
            Log("Attempt connection returned = " + error);

            // On success the retry delay is cleared. On failure a delay is set, so eventManager
            // can hold further sends, which ProcessEvents checks through eventManager.Waiting.
            if (error == Error.OK)
            {
                ServerReachable = true;
                eventManager.ClearRetryDelay();
            }
            else
            {
                ServerReachable = false;
                eventManager.SetRetryDelay();
            }

            return error;
        }

        public Error StartSession()
        {
            Log("Starting session");

            if (session == null)
                return LastError;
            if (sessionActive)
                return Error.SESSION_ALREADY_STARTED;
            // The flag is set before any work, so a second call returns SESSION_ALREADY_STARTED
            // even if this one is still running.
            sessionActive = true;
            
            session.Start_Session();

            Log("Sending Send General event");
            SendGeneralEvent("app_start");
            // Forces a send so app_start goes out without waiting for a full batch.
            ProcessEvents( true );

            Log("StartSession complete!");

            return Error.OK;
        }

        public void StopSession() 
        {
            Log("Stopping session");
            if (!sessionActive)
            {
                Log("Session already stopped");
                return;
            }
            sessionActive = false;

            // We don't check here for ServerReachable because we want to:
            // 1) Store app_stop event in offline storage if the server is not reachable, else we don't have a chance to create an event for the session length
            // 2) Retry the connection for any future events
            Log("Sending app_stop event");
            SendGeneralEvent("app_stop");

            Log("Forcing transmission");
            // A force send ignores message_batch_size, so even a single app_stop event is sent. If
            // a transmission is already running, this call returns and that thread is left to
            // finish.
            ProcessEvents(true);

            Log("Waiting for completion");
            // Waits at most wait_for_completion_timeout_ms (2000 by default) and then continues
            // whether or not the thread has finished.
            WaitForCompletion();

            Log("Dumping events summary log");
            eventManager.DumpEvents();

            Log("Ending session");
            session.End_Session();
            
            Log("Marking ServerReachable = false");
            ServerReachable = false;
            Log(string.Format("Session playtime: {0}", session.sessionLength()));
            Log("Resetting attribute manager");
			// Clears every tracked type and object and any LogGeneralEvent handler, so the host
			// must call TrackType and TrackObject again after the next StartSession.
			AttributeManager.Reset();
        }

        // force : Set to true to ignore the message_batch_size setting and send everything.
        public void ProcessEvents(bool force = false)
        {
            Log("Process Events() force = " + force);

            if ( session == null ) {
                Log("Quit because API is null");
                return;
            }
            
            // Only one transmission thread runs at a time; a request made while one is running is
            // dropped, not queued.
            if ( transmissionThread != null && transmissionThread.IsAlive ) {
                Log("Quit because we're already transmitting");
                return;
            }
            
            ConfigurationManager conf = session.ConfigManager;
            if (!conf.ActiveConfig.send_events) {
                Log("Quit because active config says don't send events");
                return;
            }
            
            if ( eventManager.Waiting ) {
                Log("Quit because metric.Waiting = true");
                return;
            }
            
            // Example: with message_batch_size 5 and 3 queued events, nothing is sent unless force
            // is set.
            if (EventsInQueue < conf.ActiveConfig.message_batch_size && !force) {
                Log("Quit because not enough messages batched. Need " + conf.ActiveConfig.message_batch_size + ", have " + EventsInQueue);
                return;
            }
            
            Log("All checks passed, starting process events thread");
            transmissionThread = new Thread(ProcessEventsThread);
            // Reset before Start, because a finished thread leaves stopSending true and the new
            // loop would otherwise exit at once.
            stopSending = false;
            transmissionThread.Start(this);
        }

        // Runs on the transmission thread and works on the API instance passed in
        static void ProcessEventsThread(object obj)
        {
            try
            {
                Log("Starting transmission attempt");
                
                API api = obj as API;
                if (api == null)
                {
                    LogError("No helper, bailing");
                    return;
                }
                
                // Loop until we're done sending (stopSending = true)
                while (!api.stopSending)
                {
                    Log("Attempting to send batch");
                    
                    ConfigurationManager conf = api.session.ConfigManager;
                    
                    if ( !api.ServerReachable )
                    {
                        Log("Attempting connection to server");
                        api.LastError = api.AttemptConnection();
                        if ( api.LastError != Error.OK ) {
                            LogError("Unable to connect with server, bailing");
                            // Stops the loop without sending; the retry delay set by
                            // AttemptConnection stays in force for later calls.
                            break;
                        }
                    }
                    else
                    {
                        Log("Connection to server already established");
                    }

                    if (!conf.ActiveConfig.send_events)
                    {
                        Log("Not configured to send events, stopping");
                        break;
                    }
                    
                    Log("Processing message batch");
                    api.LastError = api.eventManager.ProcessEventBatch( conf.ActiveConfig.message_batch_size, api.SessionID);
                    if (api.LastError == Error.UNREACHABLE) {
                        LogError("Unable to reach server");
                        // Marks the server unreachable so the next transmission attempt reconnects
                        // before sending.
                        api.ServerReachable = false;
                    }
                    // The loop goes on only while the last batch succeeded and at least one more
                    // full batch is queued. A partial remainder waits for a forced send.
                    api.stopSending = (api.LastError != Error.OK) || !api.eventManager.HasBatch( conf.ActiveConfig.message_batch_size );
                    Log("Sent batch");
                }

                Log("Done transmission attempt");
            }
            catch ( Exception e )
            {
                LogError("Caught exception while transmitting! " + e.ToString());
            }
        }
        
        
        /*! 
        @method SendGeneralEventWithoutReflection
        @abstract Create and save a general event
        @discussion Create and save a general event.
        This call does NOT perform any Reflection.
        
        @param evtName String The name of the event being logged
        @param data Dictionary This represents the key/value pairs to serialize event data.
        */
        public void SendGeneralEventWithoutReflection(  string                              evtName,
                                                        Dictionary<string, object>          data )
        {
            try
            {
                if (session == null) {
                    LogError("No API, won't collect events");
                    return;
                }

                ConfigurationManager conf = session.ConfigManager;
                
                if (conf == null || !conf.ActiveConfig.collect_events) {
                    Log("Skipping collection of event " + evtName + " because collect_events is false");
                    return;
                }
                
                eventStopwatch.Reset();
                eventStopwatch.Start();
                
                // Passed by ref, so Session may add standard fields to the caller's dictionary or
                // replace it.
                session.AddVELTAVIKStandardData( ref data );
                
                string json_str = JsonMapper.ToJson(data);
                
                eventStopwatch.Stop();
                Log("Encoding event " + evtName + " took " + eventStopwatch.ElapsedMilliseconds + " ms");

                Log("data string = " + json_str);
                
                try {
                    eventManager.RecordGeneralEvent(evtName, json_str, eventStopwatch.ElapsedMilliseconds);
                } catch (ObjectDisposedException e) {
                    LogError("Caught disposed exception " + e.ToString());
                }

                // Not forced, so a send starts only once a full batch is queued.
                ProcessEvents( );
            }
            catch ( Exception e )
            {
                LogError("Caught exception in SendGeneralEventWithoutReflection for " + evtName + ". Details were " + e.ToString());
            }
        }

        /*! 
        @method SendGeneralEvent
        @abstract Create and save a general event
        @discussion Create and save a general event.
        Takes a variable number of objects as parameters, and will encode all objects with the specified strategies
        
        @param evtName String The name of the event being logged
        @param itemsToInclude Array Objects whose attributed members are added to the event
        @param extras Dictionary Additional key/value pairs added to the event
        */
        public void SendGeneralEvent(string                         evtName, 
                                     object[]                       itemsToInclude  = null,
                                     Dictionary<string, object>     extras          = null )
        {
            try
            {
                if (session == null) {
                    LogError("No API, won't collect events");
                    return;
                }

                ConfigurationManager conf = session.ConfigManager;
                
                if (conf == null || !conf.ActiveConfig.collect_events) {
                    Log("Skipping collection of event " + evtName + " because collect_events is false");
                    return;
                }
                
                // Manage all our objects
                if (itemsToInclude != null)
                    foreach (object o in itemsToInclude)
                        if (o != null)
                            AttributeManager.ManageObject(o);

                try
                {
                    eventStopwatch.Reset();
                    eventStopwatch.Start();
                
                    // extras may be null here; it is passed by ref so a dictionary may be created for
                    // it.
                    session.AddVELTAVIKStandardData( ref extras );
                
                    // Collects every tracked type and object, including those just added from
                    // itemsToInclude, before the JSON is built.
                    string json_str = AttributeManager.GetEventData( evtName, extras );
                
                    eventStopwatch.Stop();
                    Log("Encoding event " + evtName + " took " + eventStopwatch.ElapsedMilliseconds + " ms");

                    Log("data string = " + json_str);
                
                    try {
                        eventManager.RecordGeneralEvent(evtName, json_str, eventStopwatch.ElapsedMilliseconds);
                    } catch (ObjectDisposedException e) {
                        LogError("Caught disposed exception " + e.ToString());
                    }
                }
                finally
                {
                    // Clean up all our managed objects, also when building the event threw
                    if (itemsToInclude != null)
                        foreach (object o in itemsToInclude)
                            if (o != null)
                                AttributeManager.RemoveObject(o);
                }

                ProcessEvents(  );
            }
            catch ( Exception e )
            {
                LogError("Caught execption trying to encode event " + evtName + ". Details were " + e.ToString());
            }
        }

        #region Deprecated
        void SetHostURL( string url )
        {
            // Sets a static, so every API instance in the process shares the last host given.
            VELTAVIK.Server.BASE_URL = url;
        }
        #endregion

        public static void Log(string str)
        {
            if (logger != null)
                logger("VELTAVIK: " + str);
        }

        public static void LogError(string str)
        {
            if (errLogger != null)
                errLogger("VELTAVIK: " + str);
        }

        /* Reflection-setup methods */
        public void TrackObject(object o)
        {
            try
            {
                Log("Tracking object " + o);
                AttributeManager.ManageObject(o);
                Log("Done tracking object " + o);
            }
            catch (Exception e)
            {
                LogError("Exception in API::TrackObject. Object=" + (o == null ? null : o.GetType()) + "(" + o + ") - Details = " + e.ToString());
            }
        }

        public void UntrackObject(object o)
        {
            try
            {
                Log("Untracking object " + o);
                AttributeManager.RemoveObject(o);
                Log("Done untracking object " + o);
            }
            catch (Exception e)
            {
                LogError("Exception in API::UntrackObject. Object=" + (o == null ? null : o.GetType()) + "(" + o + ") - Details = " + e.ToString());
            }
        }

        public void TrackType(Type t)
        {
            try
            {
                Log("Track type " + t);
                AttributeManager.ManageType(t);
                Log("Done track type " + t);
            }
            catch (Exception e)
            {
                LogError("Exception in API::TrackType. Type=" + t + " Details = " + e.ToString());
            }
        }

        public void UntrackType(Type t)
        {
            try
            {
                Log("Untrack type " + t);
                AttributeManager.RemoveType(t);
                Log("Done Untrack type " + t);
            }
            catch (Exception e)
            {
                LogError("Exception in API::UntrackType. Type=" + t + " Details = " + e.ToString());
            }
        }

        public void WaitForCompletion() 
        {
            // Joins the transmission thread and waits for it to complete.
            if ( transmissionThread == null )
                return;
            
            // Join times out after the configured limit. The reference is dropped only once the
            // thread has finished, so ProcessEvents still sees one that runs on and starts no second.
            if ( transmissionThread.Join( session.ConfigManager.ActiveConfig.wait_for_completion_timeout_ms ) )
                transmissionThread = null;
        }

        // Gets data dictionary based on attribute marked objects (but, of course, NOT EVENTS)
        public Dictionary<string, object> GetDictionary(object obj)
        {
            return AttributeManager.GetObjectDictionary(obj);
        }
    }
}
