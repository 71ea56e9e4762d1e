// Stand-in for UnityHTTP (namespace HTTP), used by KeepAlive: a small working Request on .NET's
// HttpWebRequest, so that WebRequest.DefaultWebProxy applies. Only the members KeepAlive calls.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace HTTP
{
	public class Response
	{
		public string Text { get; internal set; }
	}

	public class Request
	{
		readonly string method;
		readonly string uri;
		volatile bool done;

		public bool isDone { get { return done; } }
		public Exception exception { get; private set; }
		public Response response { get; private set; }

		public Request(string method, string uri)
		{
			this.method = method;
			this.uri = uri;
		}

		/// <summary>
		/// Starts the request on a background thread; isDone tells when it has ended.
		/// </summary>
		public void Send()
		{
			new Thread(Run) { IsBackground = true }.Start();
		}

		void Run()
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
				request.Method = method;
				using (WebResponse answer = request.GetResponse())
				using (StreamReader reader = new StreamReader(answer.GetResponseStream()))
					response = new Response { Text = reader.ReadToEnd() };
			}
			catch (Exception e)
			{
				exception = e;
			}
			done = true;
		}
	}
}
