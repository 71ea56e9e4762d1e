// Stand-in for Unity's engine (UnityEngine), which is not here and is not rebuilt: a plain version
// of only the members that the game's scripts and the host example call, so that a host program can
// do the engine's part (make GameObjects, add components, send messages, run coroutines).
// AndroidJavaClass is the device stand-in: it only reports each call through Debug.Log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UnityEngine
{
	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
	public enum RuntimePlatform { LinuxPlayer, Android, IPhonePlayer }
	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
	public enum DeviceType { Unknown, Handheld, Console, Desktop }

	public class Object
	{
		/// <summary>
		/// The live GameObjects and components that are of the given type.
		/// </summary>
		public static Object[] FindObjectsOfType(Type type)
		{
			List<Object> found = new List<Object>();
			lock (GameObject.live)
			{
				foreach (GameObject g in GameObject.live)
				{
					if (type.IsInstanceOfType(g))
						found.Add(g);
					found.AddRange(g.components.FindAll(type.IsInstanceOfType));
				}
			}
			return found.ToArray();
		}

		/// <summary>
		/// There is only one scene here, so nothing is ever unloaded.
		/// </summary>
		public static void DontDestroyOnLoad(Object target)
		{
		}
	}

	public class GameObject : Object
	{
		internal static readonly List<GameObject> live = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		public string name;

		public GameObject(string name)
		{
			this.name = name;
			lock (live)
			{
				live.Add(this);
			}
		}

		/// <summary>
		/// Adds the component and calls its Awake, as the engine does.
		/// </summary>
		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T();
			component.gameObject = this;
			components.Add(component);
			Call(component, "Awake");
			return component;
		}

		/// <summary>
		/// Calls the method of that name, private ones too, on each component; an IEnumerator
		/// result runs as a coroutine, as the engine does for Start.
		/// </summary>
		public void SendMessage(string methodName, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			bool received = false;
			foreach (Component component in components.ToArray())
				received |= Call(component, methodName);
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		static bool Call(Component component, string methodName)
		{
			MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (method == null)
				return false;
			IEnumerator routine = method.Invoke(component, null) as IEnumerator;
			if (routine != null && component is MonoBehaviour)
				((MonoBehaviour)component).StartCoroutine(routine);
			return true;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
		/// <summary>
		/// Runs the coroutine to its end at once: a WaitForSeconds sleeps that long, a WWW is done
		/// when it is made.
		/// </summary>
		public void StartCoroutine(IEnumerator routine)
		{
			while (routine.MoveNext())
			{
				WaitForSeconds wait = routine.Current as WaitForSeconds;
				if (wait != null)
					Thread.Sleep((int)(wait.seconds * 1000));
			}
		}

		/// <summary>
		/// Coroutines run to their end when started, so none is ever left to stop.
		/// </summary>
		public void StopAllCoroutines()
		{
		}
	}

	public class WaitForSeconds
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogError(object message)
		{
			Console.Error.WriteLine(message);
		}
	}

	public static class Application
	{
		public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
		public static string persistentDataPath { get; set; } = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d")).FullName;
		public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
	}

	public static class SystemInfo
	{
		public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
		public static int processorCount { get { return Environment.ProcessorCount; } }
		public static string processorType { get { return RuntimeInformation.OSArchitecture.ToString(); } }
		public static DeviceType deviceType { get { return DeviceType.Desktop; } }
		/// <summary>
		/// No graphics device here: the name the engine gives when it runs without one.
		/// </summary>
		public static string graphicsDeviceName { get { return "Null Device"; } }

		/// <summary>
		/// In megabytes, from /proc/meminfo where the machine has it.
		/// </summary>
		public static int systemMemorySize
		{
			get
			{
				if (File.Exists("/proc/meminfo"))
					foreach (string line in File.ReadAllLines("/proc/meminfo"))
						if (line.StartsWith("MemTotal:"))
							return (int)(long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024);
				return 0;
			}
		}

		/// <summary>
		/// 40 hex digits, the same on every run on this machine.
		/// </summary>
		public static string deviceUniqueIdentifier
		{
			get
			{
				byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
				return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
			}
		}
	}

	public class WWWForm
	{
		internal readonly NameValueCollection fields = new NameValueCollection();

		public void AddField(string fieldName, string value)
		{
			fields.Add(fieldName, value);
		}
	}

	/// <summary>
	/// Posts the form's fields url-encoded when it is made; error is null on success.
	/// </summary>
	public class WWW
	{
		public string error { get; private set; }
		public string text { get; private set; } = string.Empty;

		public WWW(string url, WWWForm form)
		{
			try
			{
				using (WebClient client = new WebClient())
					text = Encoding.UTF8.GetString(client.UploadValues(url, "POST", form.fields));
			}
			catch (WebException e)
			{
				error = e.Message;
			}
		}
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public override string ToString()
		{
			return "(" + x + ", " + y + ", " + z + ")";
		}
	}

	/// <summary>
	/// The device stand-in: prints "class.method(args)" for each call.
	/// </summary>
	public class AndroidJavaClass : IDisposable
	{
		readonly string className;

		public AndroidJavaClass(string className)
		{
			this.className = className;
		}

		public void CallStatic(string methodName, params object[] args)
		{
			Debug.Log(className + "." + methodName + "(" + string.Join(", ", args) + ")");
		}

		public void Dispose()
		{
		}
	}
}
