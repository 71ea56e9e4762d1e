using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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

	/// <summary>
	/// What the action printed to the console.
	/// </summary>
	public static string CaptureConsole(Action action)
	{
		TextWriter console = Console.Out;
		StringWriter captured = new StringWriter();
		Console.SetOut(captured);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(console);
		}
		return captured.ToString();
	}
}

/// <summary>
/// A plain HTTP server on loopback that keeps each request it gets (head and body) and answers
/// each with "answer-N".
/// </summary>
class LoopbackHttp
{
	public readonly int Port;
	public readonly List<string> Requests = new List<string>();
	readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

	public LoopbackHttp()
	{
		listener.Start();
		Port = ((IPEndPoint)listener.LocalEndpoint).Port;
		new Thread(Serve) { IsBackground = true }.Start();
	}

	public void Stop()
	{
		listener.Stop();
	}

	void Serve()
	{
		try
		{
			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					string request = string.Empty;
					byte[] buffer = new byte[4096];
					bool continued = false;
					while (!request.Contains("\r\n\r\n") || !HasBody(request))
					{
						int read = stream.Read(buffer, 0, buffer.Length);
						if (read == 0)
							break;
						request += Encoding.UTF8.GetString(buffer, 0, read);
						if (!continued && request.Contains("\r\n\r\n") && request.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0)
						{
							continued = true;
							stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
						}
					}
					string answer;
					lock (Requests)
					{
						Requests.Add(request);
						answer = "answer-" + Requests.Count;
					}
					byte[] response = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n" + answer);
					stream.Write(response, 0, response.Length);
				}
			}
		}
		catch (Exception)
		{
		}
	}

	static bool HasBody(string request)
	{
		int head = request.IndexOf("\r\n\r\n") + 4;
		foreach (string line in request.Substring(0, head).Split('\n'))
			if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
				return request.Length - head >= int.Parse(line.Substring(15).Trim());
		return true;
	}
}

/// <summary>
/// A back end on loopback for the client's own HTTP reader. It counts the requests it gets and
/// answers each with the reply, written in two parts split inside its first multi-byte character,
/// and keeps the connection open; with no reply it closes the connection without answering.
/// </summary>
class RawBackEnd
{
	public readonly int Port;
	public int Requests;
	readonly string reply;
	readonly List<TcpClient> open = new List<TcpClient>();
	readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

	public RawBackEnd(string reply)
	{
		this.reply = reply;
		listener.Start();
		Port = ((IPEndPoint)listener.LocalEndpoint).Port;
		new Thread(Serve) { IsBackground = true }.Start();
	}

	public void Stop()
	{
		listener.Stop();
		lock (open)
			foreach (TcpClient client in open)
				client.Close();
	}

	void Serve()
	{
		try
		{
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				NetworkStream stream = client.GetStream();
				stream.Read(new byte[8192], 0, 8192);
				Interlocked.Increment(ref Requests);
				if (reply == null)
				{
					client.Close();
					continue;
				}
				lock (open)
					open.Add(client);
				byte[] body = Encoding.UTF8.GetBytes(reply);
				byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n");
				int split = Array.FindIndex(body, b => b >= 0x80) + 1;
				stream.Write(head, 0, head.Length);
				stream.Write(body, 0, split);
				Thread.Sleep(200);
				stream.Write(body, split, body.Length - split);
			}
		}
		catch (Exception)
		{
		}
	}
}
