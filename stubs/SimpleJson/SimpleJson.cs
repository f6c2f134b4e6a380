// Stand-in for the vendored SimpleJson library, not the library itself: the two members that src/ calls.
// The JSON text is parsed and written by System.Text.Json; objects go through an IJsonSerializerStrategy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace SimpleJson
{
	public static class SimpleJson
	{
		private static readonly IJsonSerializerStrategy strategy = new FieldSerializerStrategy();

		public static T DeserializeObject<T>(string json)
		{
			using(var document = JsonDocument.Parse(json))
			{
				return (T)strategy.DeserializeObject(_Parse(document.RootElement), typeof(T));
			}
		}

		public static string SerializeObject(object json)
		{
			object output;
			// Only the top object passes through the strategy; nested objects go to
			// System.Text.Json, which by default writes properties and skips fields, unlike
			// SimpleJson.
			return JsonSerializer.Serialize(strategy.TrySerializeNonPrimitiveObject(json, out output) ? output : json);
		}

		private static object _Parse(JsonElement element)
		{
			switch(element.ValueKind)
			{
				case JsonValueKind.Object:
					var fields = new Dictionary<string, object>();
					foreach(var property in element.EnumerateObject())
					{
						fields[property.Name] = _Parse(property.Value);
					}
					return fields;
				case JsonValueKind.Array:
					var items = new List<object>();
					foreach(var item in element.EnumerateArray())
					{
						items.Add(_Parse(item));
					}
					return items;
				case JsonValueKind.String:
					return element.GetString();
				case JsonValueKind.Number:
					long number;
					return element.TryGetInt64(out number) ? (object)number : element.GetDouble();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}
	}

	internal sealed class FieldSerializerStrategy : IJsonSerializerStrategy
	{
		public bool TrySerializeNonPrimitiveObject(object input, out object output)
		{
			output = null;
			if(null == input || input is string || input is IEnumerable || input.GetType().IsPrimitive)
			{
				return false;
			}
			var fields = new Dictionary<string, object>();
			// Only public instance fields are mapped, whereas SimpleJson's default
			// PocoJsonSerializerStrategy also maps public properties.
			foreach(var field in input.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				fields[field.Name] = field.GetValue(input);
			}
			output = fields;
			return true;
		}

		public object DeserializeObject(object value, Type type)
		{
			if(null == value || typeof(object) == type)
			{
				return value;
			}
			if(type.IsArray)
			{
				var items = (List<object>)value;
				var array = Array.CreateInstance(type.GetElementType(), items.Count);
				for(var i = 0; i < items.Count; ++i)
				{
					array.SetValue(DeserializeObject(items[i], type.GetElementType()), i);
				}
				return array;
			}
			var fields = value as Dictionary<string, object>;
			if(null == fields)
			{
				return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			}
			var result = Activator.CreateInstance(type);
			var dictionary = result as IDictionary;
			if(null != dictionary)
			{
				foreach(var pair in fields)
				{
					dictionary[pair.Key] = DeserializeObject(pair.Value, type.GetGenericArguments()[1]);
				}
				return result;
			}
			foreach(var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				object fieldValue;
				if(fields.TryGetValue(field.Name, out fieldValue))
				{
					field.SetValue(result, DeserializeObject(fieldValue, field.FieldType));
				}
			}
			return result;
		}
	}
}
