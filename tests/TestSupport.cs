using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LitJson;
using VELTAVIK;
using Xunit;

// The library keeps static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestSupport
{
	public const string Key = "test-key";

	public static string NewDataRoot()
	{
		return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "veltavik-tests", Guid.NewGuid().ToString("N"))).FullName;
	}

	public static int FreePort()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	public static Dictionary<string, string> Info(string dataRoot)
	{
		return new Dictionary<string, string> {
			{ "applicationDataRoot", dataRoot },
			{ "deviceUID", Guid.NewGuid().ToString() },
			{ "platform", "TestPlatform" } };
	}

	public static string Config(string wifiConfig = "", string cellConfig = null, string rest = "")
	{
		return "{\"wifi_config\": {" + wifiConfig + "}, \"cell_config\": {" + (cellConfig ?? wifiConfig) + "}" + rest + "}";
	}

	public static AnalyticsServer.AnalyticsServer StartServer(int port, string config = null)
	{
		AnalyticsServer.AnalyticsServer server = new AnalyticsServer.AnalyticsServer(port, Key, config ?? Config());
		server.Start();
		return server;
	}

	/// <summary>
	/// A client whose session has started and whose first transmission has ended.
	/// </summary>
	public static API StartedClient(int port, WifiDelegate wifi = null, string key = Key, string dataRoot = null)
	{
		API api = new API("http://127.0.0.1:" + port, key, "1.0", Info(dataRoot ?? NewDataRoot()), wifi);
		api.StartSession();
		api.WaitForCompletion();
		return api;
	}

	/// <summary>
	/// Sends every queued event by force once no transmission is running.
	/// </summary>
	public static void Flush(API api)
	{
		api.WaitForCompletion();
		api.ProcessEvents(true);
		api.WaitForCompletion();
	}

	public static JsonData Params(AnalyticsServer.KeptEvent evt)
	{
		return JsonMapper.ToObject(evt.Params);
	}

	public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
	{
		DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
		while (!condition() && DateTime.Now < end)
			Thread.Sleep(20);
		return condition();
	}
}
