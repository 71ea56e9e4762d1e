/*
 * Holds two server-supplied configurations and per-event blacklist and whitelist maps. It picks
 * the Wi-Fi configuration whenever the Wi-Fi callback exists and returns true. The authentication
 * reply is read into a fresh instance whose public fields are copied over, which leaves the Wi-Fi
 * callback untouched. The event manager passes IsBlacklisted to RemoveAll, so that check both
 * decides whether an event is dropped and rewrites its parameters in place.
 */
using System;
using System.Collections.Generic;
using LitJson;

namespace VELTAVIK
{
	internal class ConfigurationManager
	{
		public Configuration wifi_config = new Configuration();
		public Configuration cell_config = new Configuration();

		public string session_id = null;
		public int session_count = 0;


		private WifiDelegate isWifiAvailable = null;
		public Dictionary<string, List<string>> blacklist = new Dictionary<string, List<string>>();
		public Dictionary<string, List<string>> whitelist = new Dictionary<string, List<string>>();
		public ConfigurationManager ()
		{
			IsWifiAvailable = null;
		}

		public ConfigurationManager (WifiDelegate wifiHandler) : this ()
		{
			IsWifiAvailable = wifiHandler;
		}

		public Configuration ActiveConfig {
			get {
				if (UseWifi) {
					return wifi_config;
				} else {
					return cell_config;
				}
			}
		}

		private bool UseWifi{
			get {
				return IsWifiAvailable != null && IsWifiAvailable();
			}
		}
		private WifiDelegate IsWifiAvailable{get{return isWifiAvailable;} set{isWifiAvailable = value;}}


		public void UpdateConfiguration(string json)
		{
			if (string.IsNullOrEmpty (json))
				return;
			// A parse failure leaves every current field as it was, so the existing configuration
			// survives a bad reply.
			try{
			ConfigurationManager c = JsonMapper.ToObject<ConfigurationManager> (json);
			this.wifi_config = c.wifi_config;
			this.cell_config = c.cell_config;
			this.blacklist = c.blacklist;
			this.whitelist = c.whitelist;
			this.session_id = c.session_id;
			this.session_count = c.session_count;
			}catch(JsonException e) {
				API.LogError("Couldn't parse configuration string " + json + " default manager returned : " + e.Message);
			}
		}

		/// <summary>
		/// Removes blacklisted keys from the event's JSON object unless they are whitelisted. For
		/// blacklist ["price"] and value {"price":3} nothing remains, so string.Empty is returned
		/// and IsBlacklisted drops the event.
		/// </summary>
		private string FilterValues(string valueJSON,List<string> b_keys, List<string> w_keys)
		{
			Dictionary<string,object> filtered = JsonMapper.ToObject<Dictionary<string,object>>(valueJSON);
			foreach(string key in b_keys)
			{
				if(filtered.ContainsKey(key))
				{
					if(w_keys == null || !w_keys.Contains(key))
					{
						API.Log("Filtering out key " + key);
						filtered.Remove(key);
					}
				}
			}

			if(filtered.Count == 0)
			{
				return string.Empty;
			}

			return JsonMapper.ToJson(filtered);
		}

		/// <summary>
		/// Returns true when the event should be dropped: either a "*" blacklist entry with no
		/// whitelist for that name, or no parameters left after filtering. Events with no blacklist
		/// entry pass untouched.
		/// </summary>
		public bool IsBlacklisted(Events.General g)
		{
			if(blacklist.ContainsKey(g.Name))
			{
				//remove this event entirely
				if(blacklist[g.Name].Contains("*") && !whitelist.ContainsKey(g.Name))
				{
					API.Log ("Removing event " + g.Name + " because it was blacklisted");
					return true;	
				}
				else if(whitelist.ContainsKey(g.Name)) 
				{
					//there's a whitelist for this event
					g.Value = FilterValues(g.Value,blacklist[g.Name],whitelist[g.Name]);
				}
				else
				{
					//remove any blacklisted parameters
					g.Value = FilterValues(g.Value,blacklist[g.Name],null);
				}

				//remove this event if we have no data for it
				if(string.IsNullOrEmpty(g.Value))
				{
					API.Log ("Removing event " + g.Name + " because it had no data");
					return true;
				}
			}
			return false;
		}
	}
}
