/*
 * Collects the values of fields and methods marked with VELTAVIKDataAttribute into event
 * dictionaries and serializes them to JSON. Each AttributeManager instance is bound to one weakly
 * held object or to one static type, and maps event names to the marked members it found by
 * reflection. The static registries typeWatcher, instanceWatcher and activeHelpers are guarded by
 * managerLock and record which managers exist. GetEventData walks every active manager so that
 * each adds its members for the named event and for "*". A manager whose reads throw
 * TargetException is queued in purgeList during encoding and removed afterwards, and Reset drops
 * every registration at once.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LitJson;

namespace VELTAVIK
{
	/// <summary>
	/// Signature of the hook that GetEventData calls with each event's name and its data after a
	/// successful encode.
	/// </summary>
	delegate void LogGeneralEventHandler( string evtName, Dictionary<string, object> eventData );

	internal class AttributeManager
	{

        /// <summary>
        /// Checked for null before each call; Reset sets it back to null.
        /// </summary>
        static LogGeneralEventHandler LogGeneralEvent;
        
        /// <summary>
        /// Pairs a marked member with the key its value is stored under in event data. This nested
        /// struct shadows System.Reflection.FieldInfo, so the reflection type is written fully
        /// qualified throughout this class.
        /// </summary>
        private struct FieldInfo
        {
            // Human readable name of the field
            public string translatedName;
            // Reference to the raw type info in the game
            public MemberInfo info;


            public FieldInfo( string name, MemberInfo info )
            {
                // With no override, the key is the declaring type's full name plus the member
                // name, so a field score on Game.Player gives "Game.Player.score".
                this.translatedName = (name == null) ? info.DeclaringType.FullName + "." + info.Name : name;
                this.info = info;
            }

            public override string ToString()
            {
                return "FieldInfo( " + translatedName + ", " + info.Name + " )";
            }
        }

        /// <summary>
        /// Predicate for List.RemoveAll that matches by member name and declaring type's full name
        /// rather than by MemberInfo identity, so a MemberInfo from a fresh reflection call still
        /// finds the stored entry; overloads that share a name all match.
        /// </summary>
        private class RemoveIfMatches
        {
            MemberInfo m;
            public RemoveIfMatches( MemberInfo member )  { m = member; }
            public bool Match( FieldInfo f )
            {
                return f.info.Name == m.Name &&
                       f.info.DeclaringType.FullName == m.DeclaringType.FullName;
            }
        }

        // All the active metric trackers
        static LinkedList<AttributeManager> activeHelpers = new LinkedList<AttributeManager>();
        
        // Types that represent static classes that we track
        static Dictionary<Type, AttributeManager> typeWatcher = new Dictionary<Type, AttributeManager>();
        
        // A list of instance target objects that we're watching, so we can pay attention events
        static Dictionary<WeakReference, AttributeManager> instanceWatcher = new Dictionary<WeakReference, AttributeManager>();
        
        // Items to be removed
        static LinkedList<AttributeManager> purgeList = new LinkedList<AttributeManager>();
        
        // Our internal lock object
        static object managerLock = new object();
        
        /* Public Static interface to Manager */
        
        /// <summary>
        /// <para>Gets a sub-dictionary from an object using the VELTAVIK attribute tracking.</para>
        /// </summary>
        public static Dictionary<string, object> GetObjectDictionary( object obj )
        {
            // A dictionary is always returned, and a null object yields an empty one.
            Dictionary<string, object> outputDict = new Dictionary<string, object>();

            if (obj != null)
            {
                // A temporary manager registers itself in activeHelpers. RemoveSelf runs straight
                // after, under the same lock, so it takes part in no other event.
                lock (managerLock)
                {
                    // The constructor registers both the instance and the static marked members of
                    // the object's runtime type, but only members listed under "*" are read here.
                    AttributeManager helper = new AttributeManager(obj);
                    helper.ProcessEvent("*", ref outputDict);
                    helper.RemoveSelf();
                }
            }

            return outputDict;
        }

        /// <summary>
        /// <para>Gets the event data represented in json string format</para>
        /// <para>Calling this function will include all matching the event of the registered types and objects.</para>
        /// </summary>
        /// <returns>The event data.</returns>
        public static string GetEventData( string evtName, Dictionary<string, object> data )
        {       
            // A null dictionary is replaced so that callers may pass none; otherwise the caller's
            // dictionary is filled in place.
            if (data == null)
                data = new Dictionary<string, object>();
            
            lock ( managerLock )
            {
                API.Log("Encoding data for " + evtName);
                // Each active manager adds values for this event and then for "*". Keys already
                // present are kept, so caller-supplied entries and earlier managers win over later
                // managers that use the same key.
                foreach( AttributeManager helper in activeHelpers )
                    helper.GetEventData(evtName, ref data);
                API.Log("Done encoding data for " + evtName);
                
                // Managers queued by ProcessEvent after a TargetException are removed only here,
                // after the loop, because activeHelpers cannot change while it is being
                // enumerated.
                foreach( AttributeManager helper in purgeList )
                    helper.RemoveSelf();
                
                purgeList.Clear();
            }
            
            try
            {
                // Serialization runs after the lock is released and uses the Dictionary exporter
                // registered in API's static constructor.
                string ret = JsonMapper.ToJson(data);
                
                // If we've been setup to log general events, do it here
                if (LogGeneralEvent != null)
                    LogGeneralEvent(evtName, data);
                
                return ret;
            }
            catch ( JsonException e )
            {
                // When encoding fails, each key, value and runtime type is logged to locate the
                // entry that could not be written, and an empty JSON object is returned so the
                // caller still records the event.
                API.LogError("" + e);
                
                string s = string.Empty;
                foreach (KeyValuePair<string, object> o in data) 
                {
                    s += "  " + o.Key + " = " + o.Value + " type(" + (o.Value == null ? null : o.Value.GetType()) + ")\n";
                }
                API.LogError("Data object was " + s);
                
                return "{}";
            }
            catch ( InvalidCastException e )
            {
                // This is the same fallback as above, used for casts that fail during encoding.
                API.LogError("" + e);
                
                string s = string.Empty;
                foreach (KeyValuePair<string, object> o in data) 
                {
                    s += "  " + o.Key + " = " + o.Value + " type(" + (o.Value == null ? null : o.Value.GetType()) + ")\n";
                }
                API.LogError("Data object was " + s);
                
                return "{}";
            }
        }

        /// <summary>
        /// This is null for a type-bound manager, which has no owner, and for an owner that has
        /// already been collected; reflection then reads static members without an instance.
        /// </summary>
        private object Object
        {
            get
            {
                if (owner == null)
                    return null;

                return (owner.IsAlive) ? owner.Target : null;
            }
        }

        /// <summary>
        /// <para>Manages all VELTAVIKData attributed members of a static type</para>
        /// </summary>
        public static void ManageType(Type t)
        {   
            // Each type is registered once, and later calls for a type already in typeWatcher are
            // ignored.
            if (t == null) {
                API.LogError("Rejecting null type");
                return;
            }

            lock (managerLock)
            {
                if (!typeWatcher.ContainsKey(t))
                {
                    API.Log("Adding type " + t + " to type watcher");
                    typeWatcher.Add(t, new AttributeManager(t));
                    API.Log("Done adding type " + t + " to type watcher");
                }
            }
        }

        /// <summary>
        /// <para>Manages all VELTAVIKData attributed members of an Object.</para>
        /// </summary>
        public static void ManageObject(object o)
        {
            lock (managerLock)
            {
                if (o == null) {
                    API.LogError("Rejecting null object");
                    return;
                }

                // IsWatching compares by reference against live weak references, so an equal but
                // distinct object is tracked on its own.
                if (IsWatching(o))
                {
                    API.LogError("Object " + o + " is already being watched");
                    return;
                }

                if (instanceWatcher == null) {
                    API.LogError("instanceWatcher cannot be null");
                    return;
                }
                
                // The object is held weakly so that tracking does not keep it alive; its entry
                // stays in instanceWatcher until its manager is removed or Reset runs.
                WeakReference wr = new WeakReference(o);

                if (!instanceWatcher.ContainsKey(wr))
                {
                    API.Log("Adding object " + o + " to instance watcher");
                    instanceWatcher.Add(wr, new AttributeManager(o));
                    API.Log("Done adding object " + o + " to instance watcher");
                }
            }
        }

		/// <summary>
		/// <para>Returns true if the specified object is currently being watched</para>
		/// </summary>
		public static bool IsWatching(object o)
        {
            API.Log("Checking if is watching " + o);
            // Only live references count, and a key whose target has been collected is skipped.
            foreach (WeakReference wr in instanceWatcher.Keys)
                if (wr.IsAlive && wr.Target == o)
                    return true;
            
            return false;
        }

        /// <summary>
        /// <para>Removes all instances of object from the helper table</para>
        /// </summary>
        public static void RemoveObject( object o ) 
        {
            if (o == null)
                return;

            lock (managerLock)
            {
                // Matching managers are first gathered into purgeList and removed only after both
                // loops, because RemoveSelf changes instanceWatcher and activeHelpers, which are
                // being enumerated here.
                foreach (WeakReference wr in instanceWatcher.Keys)
                {
                    if (wr == null)
                        API.LogError("instance watcher key is null, this shouldn't happen");

                    // If we found our instance, then go through our manager list and find
                    // all the managers that are bound
                    if (wr != null && wr.IsAlive && wr.Target == o)
                    {
                        API.Log("Iterating over activeHelpers in RemoveObject");
                        foreach( AttributeManager helper in activeHelpers )
                        {
                            if (helper == null) 
                                API.LogError("Null manager object, this shouldn't happen");
                                
                            // Every active manager bound to this same object is queued. Type-bound
                            // managers have a null Object and so never match a non-null o.
                            if (helper != null && helper.Object == o )
                            {
                                purgeList.AddLast(helper);
                            }
                        }
                        API.Log("Done iterating over activeHelpers in RemoveObject");
                    }
                }
                
                // Remove them all
                foreach( AttributeManager helper in purgeList )
                    helper.RemoveSelf();
                
                purgeList.Clear();
            }
        }

        /// <summary>
        /// <para>Removes a static type from the helper table</para>
        /// </summary>
        public static void RemoveType( Type t )
        {
            if (t == null)
            {
                API.LogError("Passed null for type, not allowed, bailing");
                return;
            }

            lock (managerLock)
            {
                if (typeWatcher.ContainsKey(t))
                {
                    API.Log("Iterating over active helpers in remove type");
                    foreach( AttributeManager helper in activeHelpers )
                    {
                        if (helper == null)
                            API.LogError("MGR is null, this shouldn't happen");
                        // Only managers with no owner and exactly this type are queued; managers
                        // for instances of t also have ownerType t but keep running.
                        if ( helper != null && helper.owner == null && helper.ownerType == t )
                        {
                            purgeList.AddLast(helper);
                        }
                    }
                    API.Log("Done iterating over active helpers in remove type");
                    typeWatcher.Remove(t);
                }
                
                // This runs even when t was not registered, so anything still left in purgeList is
                // removed too.
                foreach (AttributeManager helper in purgeList)
                    helper.RemoveSelf();

                purgeList.Clear();
            }
        }

        /// <summary>
        /// <para>Clears all the active helpers and event callbacks</para>
        /// </summary>
        public static void Reset()
        {
            lock ( managerLock )
            {
                // The registries are only emptied, so tracked types and objects must be registered
                // again before their data appears in events.
                activeHelpers.Clear();
                typeWatcher.Clear();
                instanceWatcher.Clear();
                purgeList.Clear();

				LogGeneralEvent = null;
            }
        }

        #region Instance Tracker

        /// <summary>
        /// owner is null for a manager bound to a static type, while ownerType is set in both cases
        /// and drives every reflection lookup.
        /// </summary>
        WeakReference owner = null;
        Type ownerType = null;
        
        /// <summary>
        /// Maps an event name, or "*" for every event, to the members read for it; a member listed
        /// under several events appears in several lists.
        /// </summary>
        Dictionary<string, List<FieldInfo>> fieldMap = new Dictionary<string, List<FieldInfo>>();

        void RegisterStaticVELTAVIKDataAttributes()
        {
            RegisterVELTAVIKDataAttributes(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        void RegisterNonStaticVELTAVIKDataAttributes()
        {
            RegisterVELTAVIKDataAttributes(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Removal scans with the same flags as registration and matches entries through
        /// RemoveIfMatches.
        /// </summary>
        void RemoveStaticVELTAVIKDataAttributes()
        {
            UnregisterVELTAVIKDataAttributes(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        void RemoveNonStaticVELTAVIKDataAttributes()
        {
            UnregisterVELTAVIKDataAttributes(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        void UnregisterVELTAVIKDataAttributes(BindingFlags flags)
        {
            System.Reflection.FieldInfo[] fields = ownerType.GetFields(flags);

            foreach (System.Reflection.FieldInfo fInfo in fields)
            {
                // Get attribute from property
                object[] attrs = fInfo.GetCustomAttributes(true);
                foreach (object attr in attrs)
                {
                    if (attr is VELTAVIKDataAttribute)
                    {
                        VELTAVIKDataAttribute attrData = (VELTAVIKDataAttribute)attr;

                        UnregisterAttributeData(attrData, fInfo);
                    }
                }
            }

            MethodInfo[] methods = ownerType.GetMethods(flags);

            foreach (MethodInfo mInfo in methods)
            {
                // Get attribute from property
                object[] attrs = mInfo.GetCustomAttributes(true);
                foreach (object attr in attrs)
                {
                    if (attr is VELTAVIKDataAttribute)
                    {
                        VELTAVIKDataAttribute attrData = (VELTAVIKDataAttribute)attr;

                        UnregisterAttributeData(attrData, mInfo);
                    }
                }
            }
        }

        void RegisterVELTAVIKDataAttributes(BindingFlags flags)
        {
            // Only fields and methods are scanned, which matches the attribute's allowed targets.
            // These reflection calls do not return private members of base classes.
            System.Reflection.FieldInfo[] fields = ownerType.GetFields(flags);

            foreach (System.Reflection.FieldInfo fInfo in fields)
            {
                // Get attribute from property
                object[] attrs = fInfo.GetCustomAttributes(true);
                foreach (object attr in attrs)
                {
                    if (attr is VELTAVIKDataAttribute)
                    {
                        VELTAVIKDataAttribute attrData = (VELTAVIKDataAttribute)attr;

                        RegisterAttributeData(attrData, fInfo);
                    }
                }
            }

            MethodInfo[] methods = ownerType.GetMethods(flags);

            foreach (MethodInfo mInfo in methods)
            {
                // Get attribute from property
                object[] attrs = mInfo.GetCustomAttributes(true);
                foreach (object attr in attrs)
                {
                    if (attr is VELTAVIKDataAttribute)
                    {
                        VELTAVIKDataAttribute attrData = (VELTAVIKDataAttribute)attr;

                        RegisterAttributeData(attrData, mInfo);
                    }
                }
            }
        }
        
        void RegisterAttributeData(VELTAVIKDataAttribute d, MemberInfo fldInfo)
        {
            API.Log("Processing member info " + fldInfo.Name + " : " + fldInfo.DeclaringType + " : " + fldInfo.ReflectedType);

            // One entry is added for each event name in the attribute, and the list for that event
            // is created on first use.
            foreach (string evt in d.events)
            {
                if (!fieldMap.ContainsKey(evt))
                    fieldMap.Add(evt, new List<FieldInfo>());

                // For a member on Game.Player with nameOverride "hp", the key is "Game.Player.hp"
                // when fullOverride is false and just "hp" when it is true; with no override, null
                // is passed and FieldInfo builds the default name.
                string nameOverride = (d.nameOverride != null) ? (d.fullOverride) ? d.nameOverride : fldInfo.DeclaringType + "." + d.nameOverride : null;
                FieldInfo ofield = new FieldInfo(nameOverride, fldInfo);
                fieldMap[evt].Add(ofield);
            }
        }

        void UnregisterAttributeData(VELTAVIKDataAttribute d, MemberInfo mInfo)
        {
            foreach (string evt in d.events)
            {
                if (fieldMap.ContainsKey(evt))
                {
                    // Emptied lists stay in fieldMap, so ProcessEvent still finds the key but
                    // reads nothing.
                    fieldMap[evt].RemoveAll(new RemoveIfMatches(mInfo).Match);
                }
            }
        }
        
        
        /// <summary>
        /// <para>Eliminate Static/Instance tracking for this Manager</para>
        /// </summary>
        void RemoveSelf()
        {
            // Monitor locks are re-entrant, so callers that already hold managerLock can call this
            // from the same thread.
            lock ( managerLock )
            {
                API.Log("Removing attribute " + this + " obj " + Object );
                
                // This empties this manager's own fieldMap entries, so it adds no more data even
                // while something still references it.
                RemoveNonStaticVELTAVIKDataAttributes();
                RemoveStaticVELTAVIKDataAttributes();
                
                // Remove from instance watcher
                LinkedList<WeakReference> collected = new LinkedList<WeakReference>();
                // Keys are collected first and removed in a second loop, because a Dictionary
                // cannot be changed while it is enumerated.
                foreach (KeyValuePair<WeakReference, AttributeManager> db in instanceWatcher)
                {
                    if (db.Value == this)
                        collected.AddLast(db.Key);
                }
                foreach (WeakReference wr in collected) 
                {
                    API.Log("Removing item from instanceWatcher " + wr);
                    instanceWatcher.Remove(wr);
                    API.Log("Finished removing item from instanceWatcher " + wr);
                }
                collected.Clear();

                // Remove from type watcher
                LinkedList<Type> collected_type = new LinkedList<Type>();
                foreach (KeyValuePair<Type, AttributeManager> db in typeWatcher)
                {
                    if (db.Value == this)
                        collected_type.AddLast(db.Key);
                }
                foreach (Type t in collected_type) 
                {
                    API.Log("Removing item from typeWatcher " + t);
                    typeWatcher.Remove(t);
                    API.Log("Done removing item from typeWatcher " + t);
                }
                collected_type.Clear();
                
                // Remove from active helpers
                API.Log("Removing " + this + " from activeHelpers");
                // LinkedList.Remove returns false when the node is absent, so removing an already
                // removed manager again does nothing here.
                activeHelpers.Remove(this);
                API.Log("Done removing " + this + " from activeHelpers");

                API.Log("Done removing attribute " + this + " obj " + Object );
            }
        }
        
        #endregion

        /// <summary>
        /// Only static members are registered, and owner stays null so they are read without an
        /// instance.
        /// </summary>
        AttributeManager(Type staticType)
        {
            lock ( managerLock )
            {
                owner = null;
                ownerType = staticType;
                RegisterStaticVELTAVIKDataAttributes();
                
                // Register in active helper list
                API.Log("Adding attribute manager for type " + staticType + " to activeHelpers");
                activeHelpers.AddLast(this);
                API.Log("Done adding attribute manager for type " + staticType + " to activeHelpers");
            }
        }

        /// <summary>
        /// Both instance and static members of the runtime type are registered. Static marked
        /// members can therefore be offered by this manager and by a separate type manager, and the
        /// first key added wins.
        /// </summary>
        AttributeManager(object owner)
        {
            lock ( managerLock )
            {
                this.owner = new WeakReference(owner);
                this.ownerType = owner.GetType();
                RegisterNonStaticVELTAVIKDataAttributes();
                RegisterStaticVELTAVIKDataAttributes();

                // Register in active helper list
                API.Log("Adding attribute manager for object " + owner + " to activeHelpers");
                activeHelpers.AddLast(this);
                API.Log("Done adding attribute manager for object " + owner + " to activeHelpers");
            }
        }

		/// <summary>
		/// <para>Used to process a pair of events from an attribute manager</para>
		/// </summary>
        void ProcessEvent(string evtName, ref Dictionary<string, object> dataPairs)
        {
            // Events with no registered members add nothing.
            if ( fieldMap.ContainsKey(evtName) )
            {
                List<FieldInfo> data = fieldMap[evtName];

                bool shouldPurgeSelf = false;

                foreach (FieldInfo f in data)
                {
                    try
                    {
                        MemberInfo i = f.info;

                        // Fields are read directly and methods are invoked with no arguments. A
                        // method that needs parameters throws an exception that is not caught here
                        // and leaves GetEventData.
                        if (i is System.Reflection.FieldInfo)
                        {
                            object value = ((System.Reflection.FieldInfo)i).GetValue(Object);
                            // A key already present is left untouched, so the first source to
                            // supply a name keeps its value.
                            if ( !dataPairs.ContainsKey(f.translatedName) )
                                dataPairs.Add(f.translatedName, value);
                        }
                            
                        if (i is MethodInfo)
                        {
                            object value = ((MethodInfo)i).Invoke(Object, null);
                            if ( !dataPairs.ContainsKey(f.translatedName) )
                                dataPairs.Add(f.translatedName, value);
                        }
                    }
                    catch (TargetException)
                    {
                        // A TargetException, for example from reading an instance member after the
                        // owner was collected and Object became null, marks this manager for
                        // purging, and the remaining members are still read.
                        shouldPurgeSelf = true;
                    }
                }

                // The manager is queued rather than removed at once, since GetEventData is still
                // enumerating activeHelpers.
                if (shouldPurgeSelf)
                    purgeList.AddLast(this);
            }
        }
        
		/// <summary>
		/// <para>Used to encode all the field data that would be passed to event "evtName"</para>
		/// </summary>
		void GetEventData(string evtName, ref Dictionary<string, object> dataPairs)
        {
            // Event-specific members are read before "*" members, so on a key clash the
            // event-specific value is kept.
            ProcessEvent(evtName, ref dataPairs);
            ProcessEvent("*", ref dataPairs);
        }
    }
}
