/*
 * Holds the shared Json.NET settings for cloud responses and a TryDeserialize wrapper that reports
 * failure as false instead of throwing. Properties of type string are read through a converter
 * that trims text and turns Guid, DateTime and other scalar tokens into strings.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace BrilaTro.Services
{
    internal static class CloudApiJson
    {
        /// <summary>
        /// Date strings are kept as plain string tokens, unknown members are ignored, and the
        /// Guid/string converter is registered for every call that uses these settings.
        /// </summary>
        public static readonly JsonSerializerSettings SerializerSettings = CreateSettings();

        private static JsonSerializerSettings CreateSettings()
        {
            return new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Include,
                Converters =
                {
                    new GuidStringJsonConverter()
                }
            };
        }

        /// <summary>
        /// Returns false for blank input, malformed JSON or a null result; any exception is
        /// swallowed and value stays null.
        /// </summary>
        public static bool TryDeserialize<T>(string json, out T value) where T : class
        {
            value = default(T);
            if (string.IsNullOrWhiteSpace(json))
                return false;
            try
            {
                value = JsonConvert.DeserializeObject<T>(json, SerializerSettings);
                return value != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies only to string targets. Example: " abc " becomes "abc", the number 42 becomes
        /// "42", a Guid token becomes its "D" form and a DateTime token becomes ISO "o" text.
        /// </summary>
        private sealed class GuidStringJsonConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(string);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                if (reader.TokenType == JsonToken.String)
                    return ((string)reader.Value)?.Trim();
                if (reader.Value is Guid guid)
                    return guid.ToString("D");
                if (reader.Value is DateTime dt)
                    return dt.ToString("o", CultureInfo.InvariantCulture);
                return reader.Value?.ToString()?.Trim();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Writing passes the value through unchanged; only reading is customized.
                writer.WriteValue(value);
            }
        }
    }
}
