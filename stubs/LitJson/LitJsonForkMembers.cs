// Stand-in for two members of the project's own LitJson fork that the served LitJson 0.19.0
// lacks: JsonWriter.WritePropertyValue(object) and JsonMapper.RegisterDictionary<T>(). Both hand
// the work on to LitJson itself. Not a copy of LitJson.
using System.Collections.Generic;

namespace LitJson
{
	internal static class LitJsonForkMembers
	{
		/// <summary>
		/// Writes one property's value, whatever its type, after WritePropertyName.
		/// </summary>
		public static void WritePropertyValue(this JsonWriter writer, object value)
		{
			JsonMapper.ToJson(value, writer);
		}

		extension(JsonMapper)
		{
			/// <summary>
			/// Builds LitJson's metadata for Dictionary&lt;string, T&gt; up front, by importing an
			/// empty JSON object as that type once.
			/// </summary>
			public static void RegisterDictionary<T>()
			{
				JsonMapper.ToObject<Dictionary<string, T>>("{}");
			}
		}
	}
}
