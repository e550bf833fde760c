/*
 * Float tokens are turned into dates by Tools.OAtoDateTime. Every other token's value is cast
 * straight to DateTime, and writing stays with the base IsoDateTimeConverter.
 */
using System;
using LanneTo.Helper;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace LanneTo.Helpers
{
    public class OAtoDateTimeConverter : IsoDateTimeConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Float)
                return Tools.OAtoDateTime((double)reader.Value);
            return (DateTime)reader.Value;
        }
    }
}
