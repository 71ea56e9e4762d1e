/*
 * Sends JSON to the server as a hand-built HTTP/1.1 POST over a raw TCP socket and returns the
 * reply body. PostEvent serializes the payload. PostEventRaw derives host and port from BASE_URL,
 * resolves the host, connects to its first address, then reads until the body matches
 * Content-Length or the peer closes. Socket errors are logged and yield null, which callers treat
 * as unreachable.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using LitJson;

namespace VELTAVIK
{
	/// <summary>
	/// Handles HTTP communication with the servers
	/// </summary>
	internal class Server
	{
		internal static string BASE_URL = "http://203.0.113.10/";

		public static string PostEvent(string pageuri, object data)
		{
			string json = JsonMapper.ToJson (data);
			return PostEventRaw (pageuri, json);
		}

		private static string PostEventRaw(string pageuri, string json)
		{
			try
			{
				string inputData = null;

				using (Socket sock = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
				{
					int port = 80;
					// A colon followed by a digit marks an explicit port, which is read from the
					// text after the last colon; otherwise port 80 is used.
					if (Regex.IsMatch (BASE_URL, ":\\d"))
					{
						int.TryParse (BASE_URL.Substring (BASE_URL.LastIndexOf (":") + 1), out port); 
					}

					//get root of URL
					string rootpage = BASE_URL.Replace ("http://", string.Empty);
					if(rootpage.Contains(":"))
					{
						rootpage = rootpage.Substring(0,rootpage.LastIndexOf(":"));
					}
					if(rootpage.Contains("/"))
					{
						rootpage = rootpage.Substring(0,rootpage.IndexOf('/'));
					}

					//get ip address
					IPAddress[] ips = Dns.GetHostAddresses(rootpage);
					IPAddress address = ips[0];
					IPEndPoint ep = new IPEndPoint (address, port);

					//connect to the socket
					sock.Connect (ep);

					//assemble the HTTP header packet
					byte[] jsonData = Encoding.UTF8.GetBytes (json);
					// Content-Length counts the body's UTF-8 bytes rather than its characters, so
					// non-ASCII payloads are framed by their true length.
					string header = "POST " + pageuri + " HTTP/1.1\r\n" +
							"Host: " + rootpage + "\r\n" +
							"Accept: application/json\r\n" +
							"Content-Type: application/json; charset=utf-8\r\n" +
							"Content-Length: " + jsonData.Length + "\r\n" +
							"Accept-Version:v2\r\n\r\n" +
							json;
					byte[] rawheader = Encoding.UTF8.GetBytes (header);

					//send header
					sock.Send (rawheader);

					//wait for response
					string raw_response = string.Empty;
					byte[] response = new byte[2048];
					// One decoder for the whole reply keeps a character split between two chunks whole
					Decoder decoder = Encoding.UTF8.GetDecoder();
					char[] chars = new char[Encoding.UTF8.GetMaxCharCount(response.Length)];
					bool is_done = false;
					int payload_length = -1;
					int r = 0;
					try
					{
						// The first read happens before the loop, so the header scan always has
						// some text to work on.
						r = sock.Receive(response);
						if(r > 0)
						{
							string sub = new string(chars, 0, decoder.GetChars(response, 0, r, chars, 0)).Trim('\0');
							raw_response	+= sub;
						}
					}
					catch(SocketException e)
					{
						API.LogError ("Transmission interrupted " + e.Message);
						return null;
					}
					while(!is_done)
					{
						// Looks for the Content-Length header until it is found. int.TryParse
						// accepts the space after the colon.
						if(payload_length == -1)
						{
							string[] res = raw_response.Split(new string[] {"\r\n"},StringSplitOptions.None);
							foreach(string sub in res)
							{
								if(sub.StartsWith("Content-Length",StringComparison.OrdinalIgnoreCase))
								{
									string[] lsp = sub.Split(new string[] {":","\r\n"}, StringSplitOptions.None);
									if(lsp.Length >= 2)
									{
										if(int.TryParse(lsp[1],out payload_length))break;
									}
								}
							}
						}
						// Once the length is known, or the peer has closed, the body is everything
						// after the first blank line. It is accepted when its UTF-8 byte count
						// equals the header value, or unconditionally after close.
						if(payload_length != -1 || r == 0)
						{
							string[] spl = raw_response.Split(new string[] {"\r\n\r\n"}, StringSplitOptions.None);
							if(spl.Length >= 2)
							{
								if(r == 0 || Encoding.UTF8.GetByteCount(spl[1]) == payload_length)
								{
									inputData = spl[1];
									is_done = true;
								}
							}
							// Closed before the body began: there is no reply
							else if(r == 0) is_done = true;
						}
						if(!is_done)
						{
							try
							{
								r = sock.Receive(response);
								if(r > 0)
								{
									string sub = new string(chars, 0, decoder.GetChars(response, 0, r, chars, 0)).Trim('\0');
									raw_response	+= sub;
									API.Log("Got string\n" + sub);
									API.Log("RECEIVED " + r + " BYTES");
								}
							}
							catch(SocketException e)
							{
								API.LogError ("Transmission interrupted " + e.Message);
								return null;
							}
						}
					}
				}
				return inputData;
			}
			catch(SocketException e)
			{
				API.LogError(e.Message);
				return null;
			}
		}
	}
}
