/*
 * Drives UnityVeltavikPlugin the way the engine would, against a local AnalyticsServer.
 * StartPlugin gives each run a fresh persistentDataPath, adds the component, fills its inspector
 * fields and sends Start; each test later sends OnApplicationQuit to end the session. Receiver
 * records the plugin's init and quit broadcasts, and it reads the shared static server to show
 * when init happens relative to authentication. The tests cover the session lifecycle and the
 * system info sent at login, the static forwarding calls with and without a session, the form-post
 * helper, and the choice between the wifi and cellular configurations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LitJson;
using UnityEngine;
using VELTAVIK;
using Xunit;

/// <summary>
/// A game script that answers the plugin's messages.
/// </summary>
public class Receiver : MonoBehaviour
{
	/// <summary>
	/// Must be set before the plugin starts, because OnVeltavikInit dereferences it.
	/// </summary>
	public static AnalyticsServer.AnalyticsServer server;
	public int initCalls;
	/// <summary>
	/// -1 means init never arrived, which is different from init arriving before any authentication
	/// (0).
	/// </summary>
	public int authenticationsAtInit = -1;
	public int quitCalls;

	void OnVeltavikInit()
	{
		initCalls++;
		authenticationsAtInit = server.Authentications.Count;
	}

	void OnVeltavikQuit()
	{
		quitCalls++;
	}
}

public class PluginTests
{
	/// <summary>
	/// Does the engine's part as a scene would: AddComponent (Awake), the inspector fields, Start.
	/// </summary>
	static GameObject StartPlugin(int port)
	{
		// A new data root means no eventlog.txt from an earlier test is loaded into the queue.
		Application.persistentDataPath = TestSupport.NewDataRoot();
		GameObject host = new GameObject("Veltavik");
		UnityVeltavikPlugin plugin = host.AddComponent<UnityVeltavikPlugin>();
		plugin.apiKey = TestSupport.Key;
		plugin.version = "1.0";
		plugin.useOverride = true;
		plugin.urlOverride = "http://127.0.0.1:" + port;
		plugin.supressDebug = false;
		// AddComponent has already run Awake; the fields are set between Awake and Start so that
		// Start sees the key and the override URL.
		host.SendMessage("Start");
		return host;
	}

	[Fact]
	public void StartOpensASessionWithTheSystemInfoAndQuitEndsIt()
	{
		int port = TestSupport.FreePort();
		var server = TestSupport.StartServer(port);
		Receiver.server = server;
		Receiver receiver = new GameObject("Game").AddComponent<Receiver>();

		GameObject host = StartPlugin(port);
		Assert.Equal(1, receiver.initCalls);
		// Init is broadcast during Start itself, before the server has received the login.
		Assert.Equal(0, receiver.authenticationsAtInit);
		// The 10 events are app_start and the plugin's own evt_1 to evt_9 (see names below);
		// WaitFor is needed because delivery happens on another thread.
		Assert.True(TestSupport.WaitFor(() => server.Events.Count == 10));
		host.SendMessage("Start");
		// A second Start must not log in again.
		Assert.Single(server.Authentications);
		Thread.Sleep(100);
		host.SendMessage("OnApplicationQuit");

		// Eleven names in order: app_start, evt_1..evt_9, then app_stop, which comes from
		// OnApplicationQuit.
		string[] names = new[] { "app_start" }.Concat(Enumerable.Range(1, 9).Select(i => "evt_" + i)).Concat(new[] { "app_stop" }).ToArray();
		Assert.Equal(names, server.Events.Select(e => e.Name).ToArray());
		Assert.Equal(1, receiver.quitCalls);
		JsonData info = server.Authentications.Single()["platform"];
		foreach (string key in new[] { "os", "memorySize", "graphicsdevicename", "processorcount", "processortype", "devicetype", "deviceUID" })
			Assert.False(string.IsNullOrEmpty((string)info[key]));
		Assert.Equal(Application.persistentDataPath, (string)info["applicationDataRoot"]);
		// LinuxPlayer is the platform the test environment reports when no test has changed it.
		Assert.Equal("LinuxPlayer", (string)info["platform"]);
		server.Stop();
	}

	[Fact]
	public void StaticCallsReachTheSessionAndDoNothingWithoutOne()
	{
		int port = TestSupport.FreePort();
		var server = TestSupport.StartServer(port);
		Game.Player player = new Game.Player();
		UnityVeltavikPlugin.TrackType(typeof(Game.Stats));
		Assert.Empty(UnityVeltavikPlugin.GetDictionary(player));

		GameObject host = StartPlugin(port);
		UnityVeltavikPlugin.TrackObject(player);
		UnityVeltavikPlugin.SendGeneralEvent("with_data", new Dictionary<string, object> { { "gold", 3 } });
		UnityVeltavikPlugin.TrackType(typeof(Game.Stats));
		UnityVeltavikPlugin.SendGeneralEvent("with_items", new object[] { new Game.Item() });
		Assert.Equal(7, UnityVeltavikPlugin.GetDictionary(player)["Game.Player.score"]);
		UnityVeltavikPlugin.UntrackObject(player);
		UnityVeltavikPlugin.UntrackType(typeof(Game.Stats));
		UnityVeltavikPlugin.SendGeneralEvent("untracked");
		// 13 events = app_start + evt_1..evt_9 + with_data, with_items and untracked.
		TestSupport.WaitFor(() => server.Events.Count == 13);
		Thread.Sleep(100);
		host.SendMessage("OnApplicationQuit");
		// Once the session is gone, a static call must do nothing, so app_stop stays the last
		// event.
		UnityVeltavikPlugin.SendGeneralEvent("after_quit");

		JsonData withData = TestSupport.Params(server.Events.Single(e => e.Name == "with_data"));
		Assert.Equal(3, (int)withData["gold"]);
		Assert.Equal(7, (int)withData["Game.Player.score"]);
		Assert.DoesNotContain("Game.Stats.coins", withData.Keys);
		JsonData withItems = TestSupport.Params(server.Events.Single(e => e.Name == "with_items"));
		Assert.Equal("sword", (string)withItems["item"]);
		// 12 appears only because of the second TrackType, which ran inside the session.
		Assert.Equal(12, (int)withItems["Game.Stats.coins"]);
		JsonData untracked = TestSupport.Params(server.Events.Single(e => e.Name == "untracked"));
		Assert.DoesNotContain("Game.Player.score", untracked.Keys);
		Assert.DoesNotContain("Game.Stats.coins", untracked.Keys);
		Assert.Equal("app_stop", server.Events.Last().Name);
		// With no session, GetDictionary gives an empty dictionary, just as it did before Start.
		Assert.Empty(UnityVeltavikPlugin.GetDictionary(player));
		server.Stop();
	}

	[Fact]
	public void PostHandlerPostsTheJsonAsAFormFieldAndCallsBack()
	{
		int port = TestSupport.FreePort();
		var server = TestSupport.StartServer(port);
		LoopbackHttp receiver = new LoopbackHttp();
		GameObject host = StartPlugin(port);
		UnityVeltavikPlugin plugin = UnityVeltavikPlugin.Instance;
		string answer = null;
		Error? failure = null;

		// The callbacks have run by the time the call returns, since answer is checked right away;
		// LoopbackHttp answers its first request with "answer-1".
		plugin.VELTAVIKPostHandler("http://127.0.0.1:" + receiver.Port + "/post", new Dictionary<string, object> { { "score", 5 } }, a => answer = a, e => failure = e);
		Assert.Equal("answer-1", answer);
		Assert.Null(failure);
		string request = receiver.Requests.Single();
		// The body follows the blank line that ends the headers; once URL-decoded, it is the
		// single form field json_data_special holding the JSON.
		Assert.Equal("json_data_special={\"score\":5}", Uri.UnescapeDataString(request.Substring(request.IndexOf("\r\n\r\n") + 4)));

		// A free port has no listener, so the failure callback gets VELTAVIKErrorNetwork.
		plugin.VELTAVIKPostHandler("http://127.0.0.1:" + TestSupport.FreePort() + "/post", new Dictionary<string, object>(), a => answer = a, e => failure = e);
		Assert.Equal(Error.VELTAVIKErrorNetwork, failure);

		host.SendMessage("OnApplicationQuit");
		receiver.Stop();
		server.Stop();
	}

	[Fact]
	public void WifiConnectionChoosesWifiConfigOnlyOnALocalAreaNetwork()
	{
		int port = TestSupport.FreePort();
		// The cellular configuration turns sending off, while the wifi configuration keeps its
		// default.
		var server = TestSupport.StartServer(port, TestSupport.Config("", "\"send_events\": false"));
		Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
		try
		{
			GameObject host = StartPlugin(port);
			TestSupport.WaitFor(() => server.Authentications.Count == 1);
			Thread.Sleep(100);
			// On a carrier network, nothing is sent, not even app_start.
			Assert.Empty(server.Events);

			Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
			host.SendMessage("OnApplicationQuit");
			// After switching to LAN, the forced send at quit uses the wifi configuration and
			// delivers app_stop.
			Assert.Contains("app_stop", server.Events.Select(e => e.Name));
		}
		finally
		{
			// internetReachability is static; it is restored so that later tests run on the wifi
			// configuration.
			Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
			server.Stop();
		}
	}
}
