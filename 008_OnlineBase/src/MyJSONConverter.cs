/*
 * Json.NET converter used for writing only; CanConvert and ReadJson throw NotSupportedException.
 * It emits every public property of the value's runtime type under its own name. A property whose
 * same-named property on the direct base type carries JsonIgnore is written under its name plus
 * "_ID" instead.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using OnlineBase.Model;

namespace OnlineBase
{
	public class MyJSONConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			throw new NotSupportedException();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
			JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public bool IsAutoProperty(PropertyInfo prop)
		{
			return prop.DeclaringType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
				.Any(f => f.Name.Contains("<" + prop.Name + ">"));
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			// A null value is passed back to the serializer, which writes a JSON null rather than
			// an empty object.
			if (value == null)
			{
				serializer.Serialize(writer, null);
				return;
			}
			PropertyInfo[] Properties = value.GetType().GetProperties();

			writer.WriteStartObject();

			foreach (var property in Properties)
			{
				// Only the direct base type is checked, and only for an attribute declared on that
				// base property itself, because inherit is false.
				PropertyInfo pi =value.GetType().BaseType.GetProperties().Where(p => p.Name == property.Name).FirstOrDefault();
				
				if (pi != null && Attribute.IsDefined(pi, typeof (JsonIgnoreAttribute), false))
				{
					writer.WritePropertyName(property.Name + "_ID");
					property.GetValue(value, null);
					serializer.Serialize(writer, 10);
				}
				else
				{
					writer.WritePropertyName(property.Name);
					serializer.Serialize(writer, property.GetValue(value, null));
				}
			}

			writer.WriteEndObject();
		}


	}
}
