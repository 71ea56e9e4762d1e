// Stand-in for the analytics back end, a server that can't be had here: a small working server on
// 127.0.0.1 that speaks the protocol of Server.cs, Session.cs, EventManager.cs and
// ConfigurationManager.cs. It authenticates one API key, answers with the game's configuration
// (config.json beside it), keeps and prints the events that a client sends it.
//   usage: AnalyticsServer <port> <api key>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using LitJson;

namespace AnalyticsServer
{
	public class KeptEvent
	{
		public string SessionID;
		public string Name;
		public string Params;
	}

	public class AnalyticsServer
	{
		public readonly List<KeptEvent> Events = new List<KeptEvent>();
		/// <summary>
		/// The body of every POST /api_sessions, accepted or not.
		/// </summary>
		public readonly List<JsonData> Authentications = new List<JsonData>();

		readonly string apiKey;
		readonly string configJson;
		readonly HttpListener listener = new HttpListener();
		readonly HashSet<string> sessions = new HashSet<string>();
		readonly Dictionary<string, int> sessionCounts = new Dictionary<string, int>();

		public AnalyticsServer(int port, string apiKey, string configJson)
		{
			this.apiKey = apiKey;
			this.configJson = configJson;
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		}

		public static void Main(string[] args)
		{
			string config = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));
			new AnalyticsServer(int.Parse(args[0]), args[1], config).Start();
			Console.WriteLine("Analytics back end listening on http://127.0.0.1:" + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
				string answer;
				lock (Events)
				{
					try
					{
						answer = Answer(context.Request.Url.AbsolutePath, body);
					}
					catch (Exception)
					{
						answer = "{\"error\": \"bad request\"}";
					}
				}
				byte[] bytes = Encoding.UTF8.GetBytes(answer);
				context.Response.ContentType = "application/json";
				context.Response.ContentLength64 = bytes.Length;
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		string Answer(string path, string body)
		{
			JsonData request = JsonMapper.ToObject(body);
			if (path == "/api_sessions")
			{
				Authentications.Add(request);
				if ((string)request["api_key"] != apiKey)
					return "{\"error\": \"unknown api_key\"}";
				string device = (string)request["device_ID"];
				int count;
				sessionCounts.TryGetValue(device, out count);
				sessionCounts[device] = ++count;
				JsonData config = JsonMapper.ToObject(configJson);
				config["session_id"] = Guid.NewGuid().ToString("N");
				config["session_count"] = count;
				sessions.Add((string)config["session_id"]);
				return config.ToJson();
			}
			if (path == "/general_metrics")
			{
				JsonData session = request["session_id"];
				if (session == null || !sessions.Contains((string)session))
					return "{\"error\": \"unknown session_id\"}";
				foreach (JsonData evt in request["events"])
				{
					KeptEvent kept = new KeptEvent { SessionID = (string)session, Name = (string)evt["event_name"], Params = (string)evt["params"] };
					Events.Add(kept);
					Console.WriteLine(kept.SessionID + " " + kept.Name + " " + kept.Params);
				}
				return "{}";
			}
			return "{\"error\": \"unknown path\"}";
		}
	}
}
