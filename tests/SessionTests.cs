/*
 * Runs the VELTAVIK API client end to end against a local AnalyticsServer. It covers login,
 * batching and delivery, reflection over members marked with VELTAVIKData, the queue file
 * eventlog.txt, the configuration flags, and blacklist and whitelist filtering. Most tests start a
 * server with a configuration fragment, take a started client from TestSupport, send events, then
 * force delivery with Flush or StopSession before reading server.Events, whose first entry is the
 * app_start sent when the session began. RawBackEnd stands in where the reply must be one that
 * AnalyticsServer never gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LitJson;
using VELTAVIK;
using Xunit;

namespace Game
{
	public class Player
	{
		/// <summary>
		/// With no name, the key is the type's full name plus the field name: "Game.Player.score" =
		/// 7.
		/// </summary>
		[VELTAVIKData] public int score = 7;
		/// <summary>
		/// A given name is still prefixed, giving "Game.Player.hp" = 90; private fields are read
		/// too.
		/// </summary>
		[VELTAVIKData("hp")] int health = 90;
		/// <summary>
		/// With true, the name is used unprefixed ("level"), and a method's return value is sent.
		/// </summary>
		[VELTAVIKData("level", true)] string Level() { return "forest"; }
		/// <summary>
		/// The third argument limits the member to the event boss_fight; it is absent from walk and
		/// from GetDictionary.
		/// </summary>
		[VELTAVIKData("boss", false, "boss_fight")] string boss = "dragon";
	}

	public static class Stats
	{
		/// <summary>
		/// A static field is read once its type is tracked with TrackType: "Game.Stats.coins" = 12.
		/// </summary>
		[VELTAVIKData] public static int coins = 12;
	}

	public class Item
	{
		/// <summary>
		/// Passing an Item as an extra object of one event gives "item" = "sword" for that event
		/// only.
		/// </summary>
		[VELTAVIKData("item", true)] public string name = "sword";
	}

	public class Node
	{
		/// <summary>
		/// A node that points to itself makes a value the JSON writer cannot write; see the
		/// "unwritable" event.
		/// </summary>
		public Node next;
	}
}

public class SessionTests
{
	/// <summary>
	/// A batch of 100 is never filled here, so events wait until a test forces them out.
	/// </summary>
	const string Batch100 = "\"message_batch_size\": 100";

	[Fact]
	public void StartSessionAuthenticatesAndDeliversAppStart()
	{
		int port = TestSupport.FreePort();
		var server = TestSupport.StartServer(port);
		API api = new API("http://127.0.0.1:" + port, TestSupport.Key, "1.0", TestSupport.Info(TestSupport.NewDataRoot()));

		Assert.Equal(Error.OK, api.StartSession());
		// StartSession returns before the network work is done; WaitForCompletion lets login and
		// app_start finish.
		api.WaitForCompletion();

		Assert.Equal(Error.OK, api.LastError);
		Assert.NotNull(api.SessionID);
		// The server gets the salted DeviceID, not the raw UID.
		Assert.Equal(api.DeviceID, (string)server.Authentications.Single()["device_ID"]);
		Assert.Equal("TestPlatform", (string)server.Authentications.Single()["platform"]["platform"]);
		Assert.Equal("app_start", server.Events.Single().Name);
		Assert.Equal(api.SessionID, server.Events.Single().SessionID);
		// A second StartSession on a live session is refused.
		Assert.Equal(Error.SESSION_ALREADY_STARTED, api.StartSession());
		api.StopSession();
		server.Stop();
	}

	[Fact]
	public void SendGeneralEventCarriesStandardDataExtrasAndTrackedMembers()
	{
		int port = TestSupport.FreePort();
		var server = TestSupport.StartServer(port, TestSupport.Config(Batch100));
		API api = TestSupport.StartedClient(port);
		api.TrackType(typeof(Game.Stats));
		Game.Player player = new Game.Player();
		api.TrackObject(player);

		api.SendGeneralEvent("boss_fight", new object[] { new Game.Item() }, new Dictionary<string, object> { { "difficulty", "hard" } });
		api.SendGeneralEvent("walk");
		Game.Node loop = new Game.Node();
		loop.next = loop;
		api.SendGeneralEvent("unwritable", null, new Dictionary<string, object> { { "loop", loop }, { "none", null } });
		// Only app_start has arrived; the three new events wait for a full batch.
		Assert.Single(server.Events);
		TestSupport.Flush(api);

		// Index 1, because app_start is index 0.
		JsonData fight = TestSupport.Params(server.Events[1]);
		Assert.Equal("boss_fight", server.Events[1].Name);
		// Standard keys that every event carries.
		foreach (string key in new[] { "timestamp", "session_start", "session_length" })
			Assert.Contains(key, fight.Keys);
		Assert.Equal("TestPlatform", (string)fight["platform"]);
		Assert.Equal("hard", (string)fight["difficulty"]);
		Assert.Equal(12, (int)fight["Game.Stats.coins"]);
		Assert.Equal(7, (int)fight["Game.Player.score"]);
		Assert.Equal(90, (int)fight["Game.Player.hp"]);
		Assert.Equal("forest", (string)fight["level"]);
		Assert.Equal("dragon", (string)fight["Game.Player.boss"]);
		Assert.Equal("sword", (string)fight["item"]);

		JsonData walk = TestSupport.Params(server.Events[2]);
		Assert.Equal("walk", server.Events[2].Name);
		Assert.Contains("Game.Player.score", walk.Keys);
		Assert.DoesNotContain("Game.Player.boss", walk.Keys);
		Assert.DoesNotContain("item", walk.Keys);
		// The event is still delivered, but its params are reduced to "{}"; the null extra does
		// not prevent this.
		Assert.Equal("{}", server.Events.Single(e => e.Name == "unwritable").Params);
		GC.KeepAlive(player);
		api.StopSession();
		server.Stop();
	}

	[Fact]
	public void SendGeneralEventWithoutReflectionSendsOnlyTheGivenAndStandardData()
	{
		int port = TestSupport.FreePort();
		var server = TestSupport.StartServer(port, TestSupport.Config(Batch100));
		API api = TestSupport.StartedClient(port);
		api.TrackType(typeof(Game.Stats));

		api.SendGeneralEventWithoutReflection("plain", new Dictionary<string, object> { { "gold", 5 } });
		TestSupport.Flush(api);

		JsonData plain = TestSupport.Params(server.Events.Single(e => e.Name == "plain"));
		// Given data comes first, followed by the four standard keys; the tracked Stats are not
		// read.
		Assert.Equal(new[] { "gold", "timestamp", "session_start", "platform", "session_length" }, plain.Keys.ToArray());
		api.StopSession();
		server.Stop();
	}

	[Fact]
	public void TrackingDecidesWhichMembersAnEventCarries()
	{
		int port = TestSupport.FreePort();
		var server = TestSupport.StartServer(port, TestSupport.Config(Batch100));
		API api = TestSupport.StartedClient(port);
		Game.Player player = new Game.Player();

		api.TrackObject(player);
		api.TrackType(typeof(Game.Stats));
		api.SendGeneralEvent("tracked");
		api.UntrackObject(player);
		api.UntrackType(typeof(Game.Stats));
		api.SendGeneralEvent("untracked");
		TestSupport.Flush(api);

		Assert.Contains("Game.Player.hp", TestSupport.Params(server.Events[1]).Keys);
		Assert.Contains("Game.Stats.coins", TestSupport.Params(server.Events[1]).Keys);
		// Once untracked, only the four standard keys remain.
		Assert.Equal(new[] { "timestamp", "session_start", "platform", "session_length" }, TestSupport.Params(server.Events[2]).Keys.ToArray());

		Dictionary<string, object> dictionary = api.GetDictionary(player);
		Assert.Equal(7, dictionary["Game.Player.score"]);
		Assert.Equal("forest", dictionary["level"]);
		Assert.False(dictionary.ContainsKey("Game.Player.boss"));
		// A null object gives an empty dictionary.
		Assert.Empty(api.GetDictionary(null));
		api.StopSession();
		server.Stop();
	}

	[Fact]
	public void StopSessionSendsAppStopByForceLogsASummaryAndResetsTracking()
	{
		int port = TestSupport.FreePort();
		// Batch size 5: app_start plus a, a, b makes four, so nothing after app_start goes out
		// until StopSession forces it.
		var server = TestSupport.StartServer(port, TestSupport.Config("\"message_batch_size\": 5"));
		List<string> log = new List<string>();
		API.logger = line => { lock (log) log.Add(line); };
		try
		{
			API api = TestSupport.StartedClient(port);
			api.TrackType(typeof(Game.Stats));
			api.SendGeneralEvent("a");
			api.SendGeneralEvent("a");
			api.SendGeneralEvent("b");
			Assert.Single(server.Events);

			api.StopSession();

			Assert.Equal(new[] { "app_start", "a", "a", "b", "app_stop" }, server.Events.Select(e => e.Name).ToArray());
			foreach (string name in new[] { "a", "b" })
			{
				var sent = server.Events.Where(e => e.Name == name).ToList();
				// For example, for "a": "VELTAVIK: Event a c: 2 Bytes: (" followed by the summed
				// params lengths of both a events.
				string summary = "VELTAVIK: Event " + name + " c: " + sent.Count + " Bytes: (" + sent.Sum(e => e.Params.Length) + " / ";
				Assert.Single(log, line => line.StartsWith(summary));
			}

			// The same client can open a new session after stopping.
			Assert.Equal(Error.OK, api.StartSession());
			api.WaitForCompletion();
			api.SendGeneralEvent("after");
			TestSupport.Flush(api);
			// StopSession cleared tracking, so Stats no longer appear.
			Assert.DoesNotContain("Game.Stats.coins", TestSupport.Params(server.Events.Last()).Keys);
			api.StopSession();
		}
		finally
		{
			// logger is static and must not outlive this test.
			API.logger = null;
			server.Stop();
		}
	}

	[Fact]
	public void RefusedKeyFailsAuthenticationAndKeepsEventsQueued()
	{
		int port = TestSupport.FreePort();
		var server = TestSupport.StartServer(port);

		API api = TestSupport.StartedClient(port, key: "wrong-key");

		Assert.Equal(Error.AUTHENTICATION_FAILED, api.LastError);
		Assert.Single(server.Authentications);
		// The failed login keeps app_start in the queue instead of sending or dropping it.
		Assert.Empty(server.Events);
		Assert.Equal(1, api.EventsInQueue);
		server.Stop();
	}

	[Fact]
	public void ABackEndThatClosesWithoutAReplyIsUnreachable()
	{
		// null makes the back end close the connection without replying.
		RawBackEnd backEnd = new RawBackEnd(null);

		API api = TestSupport.StartedClient(backEnd.Port);

		Assert.Equal(Error.UNREACHABLE, api.LastError);
		Assert.Equal(1, backEnd.Requests);
		Assert.Equal(1, api.EventsInQueue);
		backEnd.Stop();
	}

	[Fact]
	public void AReplyIsReadWholeWhenItsCharactersTakeSeveralBytes()
	{
		// In UTF-8, é takes two bytes and € takes three, so the reply is longer in bytes than in
		// characters and must still be read to its end.
		RawBackEnd backEnd = new RawBackEnd("{\"session_id\": \"sesión-€\"}");

		API api = TestSupport.StartedClient(backEnd.Port);

		Assert.Equal("sesión-€", api.SessionID);
		backEnd.Stop();
	}

	[Fact]
	public void OfflineEventsWaitInTheQueueFileAndALaterSessionSendsThem()
	{
		int port = TestSupport.FreePort();
		string root = TestSupport.NewDataRoot();

		// No server is listening on this port yet, so the client cannot log in.
		API offline = TestSupport.StartedClient(port, dataRoot: root);
		Assert.Equal(Error.UNREACHABLE, offline.LastError);
		offline.SendGeneralEvent("offline_evt");
		offline.ProcessEvents(true);
		// The forced send fails, so app_start and offline_evt both stay queued and are written to
		// the file.
		Assert.Equal(2, offline.EventsInQueue);
		Assert.Contains("offline_evt", File.ReadAllText(Path.Combine(root, "eventlog.txt")));

		// A client that loads the queue and exits before any event of its own keeps it: this is
		// what the runtime runs at process exit.
		API idle = new API("http://127.0.0.1:" + port, TestSupport.Key, "1.0", TestSupport.Info(root));
		object events = typeof(API).GetField("eventManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(idle);
		// Called with a null sender and EventArgs.Empty, as an exit handler would be; the file
		// must still hold offline_evt.
		events.GetType().GetMethod("EnsureWriteCompleted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(events, new object[] { null, EventArgs.Empty });
		Assert.Contains("offline_evt", File.ReadAllText(Path.Combine(root, "eventlog.txt")));

		var server = TestSupport.StartServer(port);
		API online = TestSupport.StartedClient(port, dataRoot: root);

		// The events loaded from the file go first, then the new session's own app_start.
		Assert.Equal(new[] { "app_start", "offline_evt", "app_start" }, server.Events.Select(e => e.Name).ToArray());
		Assert.Equal(0, online.EventsInQueue);
		online.StopSession();
		server.Stop();
	}

	[Fact]
	public void OnlyTheNewestEventStorageLimitEventsAreWritten()
	{
		int port = TestSupport.FreePort();
		var server = TestSupport.StartServer(port, TestSupport.Config(Batch100 + ", \"event_storage_limit\": 2"));
		string root = TestSupport.NewDataRoot();
		API api = TestSupport.StartedClient(port, dataRoot: root);

		foreach (string name in new[] { "e1", "e2", "e3", "e4" })
			api.SendGeneralEvent(name);

		JsonData saved = JsonMapper.ToObject(File.ReadAllText(Path.Combine(root, "eventlog.txt")));
		// Only the two newest events (e3, e4) are in the file; each entry keeps its name under
		// "Name".
		Assert.Equal(new[] { "e3", "e4" }, saved.Cast<JsonData>().Select(e => (string)e["Name"]).ToArray());
		// The in-memory queue still holds all four; the limit trims only the file.
		Assert.Equal(4, api.EventsInQueue);
		api.StopSession();
		server.Stop();
	}

	[Fact]
	public void ConfigurationDecidesWhenEventsAreCollectedAndSent()
	{
		// message_batch_size: nothing is sent below a batch unless forced.
		int port = TestSupport.FreePort();
		var server = TestSupport.StartServer(port, TestSupport.Config("\"message_batch_size\": 3"));
		API api = TestSupport.StartedClient(port);
		api.SendGeneralEvent("e1");
		api.SendGeneralEvent("e2");
		Assert.Single(server.Events);
		api.SendGeneralEvent("e3");
		api.WaitForCompletion();
		// e3 completes a batch of 3, which is sent at once: 1 + 3 = 4 events.
		Assert.Equal(4, server.Events.Count);
		server.Stop();

		// send_events false: authenticated, nothing sent.
		port = TestSupport.FreePort();
		server = TestSupport.StartServer(port, TestSupport.Config("\"send_events\": false"));
		api = TestSupport.StartedClient(port);
		TestSupport.Flush(api);
		Assert.Single(server.Authentications);
		Assert.Empty(server.Events);
		// Login still happens, but app_start stays in the queue.
		Assert.Equal(1, api.EventsInQueue);
		server.Stop();

		// collect_events false: events after the configuration arrived are not kept.
		port = TestSupport.FreePort();
		server = TestSupport.StartServer(port, TestSupport.Config("\"collect_events\": false"));
		api = TestSupport.StartedClient(port);
		api.SendGeneralEvent("dropped");
		TestSupport.Flush(api);
		Assert.Equal("app_start", server.Events.Single().Name);
		// app_start was queued before the configuration arrived and is still sent; "dropped" is
		// never kept.
		Assert.Equal(0, api.EventsInQueue);
		server.Stop();

		// The WifiDelegate chooses wifi_config or cell_config.
		port = TestSupport.FreePort();
		server = TestSupport.StartServer(port, TestSupport.Config("", "\"send_events\": false"));
		bool wifi = false;
		// While the delegate returns false, the cellular configuration (send_events false)
		// applies.
		api = TestSupport.StartedClient(port, () => wifi);
		Assert.Empty(server.Events);
		wifi = true;
		TestSupport.Flush(api);
		Assert.Equal("app_start", server.Events.Single().Name);
		server.Stop();
	}

	[Fact]
	public void BlacklistAndWhitelistFilterEventsAndKeys()
	{
		int port = TestSupport.FreePort();
		string lists = ", \"blacklist\": {\"shop\": [\"price\"], \"spam\": [\"*\"], \"trade\": [\"price\", \"gold\"]}, \"whitelist\": {\"trade\": [\"gold\"]}";
		var server = TestSupport.StartServer(port, TestSupport.Config(Batch100, null, lists));
		API api = TestSupport.StartedClient(port);
		Dictionary<string, object> data = new Dictionary<string, object> { { "price", 3 }, { "gold", 4 } };

		api.SendGeneralEventWithoutReflection("shop", new Dictionary<string, object>(data));
		api.SendGeneralEventWithoutReflection("spam", new Dictionary<string, object>(data));
		api.SendGeneralEventWithoutReflection("trade", new Dictionary<string, object>(data));
		TestSupport.Flush(api);

		// "spam" lists "*", so the whole event is dropped; "shop" loses only price.
		Assert.Equal(new[] { "app_start", "shop", "trade" }, server.Events.Select(e => e.Name).ToArray());
		Assert.DoesNotContain("price", TestSupport.Params(server.Events[1]).Keys);
		Assert.Contains("gold", TestSupport.Params(server.Events[1]).Keys);
		Assert.DoesNotContain("price", TestSupport.Params(server.Events[2]).Keys);
		// trade blacklists both keys, but its whitelist keeps gold, so the whitelist wins for the
		// keys it lists.
		Assert.Contains("gold", TestSupport.Params(server.Events[2]).Keys);
		api.StopSession();
		server.Stop();
	}
}
