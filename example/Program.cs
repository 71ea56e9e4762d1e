// Host example: does the engine's part for UnityVeltavikPlugin and no more, as a scene would.
//   usage: Example <back end URL, no trailing slash> <api key>
using System.Collections.Generic;
using UnityEngine;

static class Program
{
	static void Main(string[] args)
	{
		GameObject host = new GameObject("Veltavik");
		UnityVeltavikPlugin plugin = host.AddComponent<UnityVeltavikPlugin>();
		plugin.apiKey = args[1];
		plugin.version = "1.0";
		plugin.useOverride = true;
		plugin.urlOverride = args[0];
		plugin.supressDebug = false;

		host.SendMessage("Start");
		UnityVeltavikPlugin.SendGeneralEvent("level_complete", new Dictionary<string, object> { { "level", 1 } });
		host.SendMessage("OnApplicationQuit");
	}
}
