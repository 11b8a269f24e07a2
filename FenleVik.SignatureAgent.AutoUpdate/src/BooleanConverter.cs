/*
 * Lets Json.NET read boolean properties sent as JSON strings, such as "true", and writes them back
 * as lowercase strings. A null token or an empty string reads as null. Any token that is neither a
 * string nor null is rejected.
 */
using System;
using System.Xml;
using Newtonsoft.Json;

namespace FenleVik.SignatureAgent.AutoUpdate
{
    internal class BooleanConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(bool) || objectType == typeof(bool?));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // A literal true or false token is not a string and reaches the throw below.
            if (reader.TokenType == JsonToken.String)
            {
                var str = reader.Value as string;

                if (string.IsNullOrEmpty(str))
                {
                    return null;
                }

                // Convert.ToBoolean trims the text and ignores case, so " TRUE " parses, while "1"
                // or "yes" throws FormatException.
                return Convert.ToBoolean(str);
            }

            throw new JsonSerializationException(string.Format("Could not deserialize the {0} value {1}.", reader.TokenType, reader.Value));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
            }
            else
            {
                // XmlConvert writes "true" or "false" in lowercase, unlike bool.ToString, which
                // gives "True".
                var valueString = XmlConvert.ToString((bool)value);

                writer.WriteValue(valueString);
            }
        }
    }
}
