/*
 * Json.NET converter for DateTime and DateTime? that writes UTC text and reads back either a date
 * the reader has already parsed or a string.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    /// <summary>Writes dates as UTC ISO 8601 with milliseconds ("2026-12-25T10:00:00.000Z").</summary>
    public class TouchpointAnalyticsClientDateTimeConverter : JsonConverter
    {
        private const string Format = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // ToUniversalTime treats Unspecified values as local time, so only Utc-kind values are
            // written without a shift; the Z is a literal in the format.
            writer.WriteValue(((DateTime)value).ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null)
            {
                return null;
            }
            // A date the reader has already parsed is returned as is; a string is parsed and, if
            // it carries an offset, adjusted to UTC.
            return reader.Value is DateTime
                ? (DateTime)reader.Value
                : DateTime.Parse(reader.Value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }
    }
}
