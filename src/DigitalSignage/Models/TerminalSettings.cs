/*
 * Holds terminal settings whose Files value may arrive as either a System.Text.Json element or a
 * Newtonsoft token. GetFiles turns it into a string array: JSON arrays are read as strings, JSON
 * objects give their values with the keys dropped, and a plain CLR string becomes one item. Null
 * or any other shape gives an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Brarovo.Front.Api.DigitalSignage.Models
{
public class TerminalSettings
{
    public long Revision { get; set; }
    public object Data { get; set; }
    public object Files { get; set; }
    public bool HideExternalNumbers { get; set; }

		public string[] GetFiles()
		{
			switch (Files)
			{
				case null:
					return [];
				case JsonElement { ValueKind: JsonValueKind.Array } jsonArray:
					return jsonArray.Deserialize<string[]>() ?? [];
				case JsonElement { ValueKind: JsonValueKind.Object } jsonObject:
					{
						var dict = jsonObject.Deserialize<Dictionary<string, string>>();
						return dict?.Values.ToArray() ?? [];
					}
				case string s:
					return [s];
				case JToken { Type: JTokenType.Array } jArray:
					return jArray.ToObject<string[]>() ?? [];
				case JToken { Type: JTokenType.Object } jObj:
					{
						var dict = jObj.ToObject<Dictionary<string, string>>();
						return dict?.Values.ToArray() ?? [];
					}
				default:
					return [];
			}
		}
}
}
