/*
 * JSON converter that reads a number into type T with Convert.ChangeType and writes the value back
 * unchanged. A null token reads as null. A fractional value is rounded, so 1.6 becomes 2, and an
 * out-of-range value such as 300.0 for byte throws OverflowException.
 */
using System;
using Newtonsoft.Json;

namespace CalvaRia.Common
{
    public class FloatConverter<T> : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return reader?.Value == null ? null : Convert.ChangeType(reader.Value, typeof(T));
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }
    }
}
