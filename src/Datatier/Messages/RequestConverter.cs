/*
 * Applies to Request and its subtypes and only writes. WriteJson hands the object to a separate
 * serializer whose resolver keeps a member only if it is a public instance field without the
 * ignore attribute, so properties never go on the wire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace EvsaLio.Datatier.Messages
{
    /// <summary>
    /// Writes a Request as it goes on the wire: its public fields, at any depth, without those marked
    /// [JsonRequestIgnore].
    /// </summary>
    public class RequestConverter : JsonConverter
    {
        /// <summary>
        /// It has no converters of its own, so serializing through it doesn't re-enter this
        /// converter, and its resolver also applies to nested objects.
        /// </summary>
        static readonly JsonSerializer _wireSerializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new WireContractResolver() });

        public override bool CanRead => false;

        public override bool CanConvert(Type objectType) => typeof(Request).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            _wireSerializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // CanRead is false, so Json.NET doesn't call this.
            throw new NotSupportedException();
        }

        class WireContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var wireFields = type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(field => !field.IsDefined(typeof(JsonRequestIgnoreAttribute), true))
                    .Select(field => field.Name);
                // Matches on UnderlyingName, the member's C# name, so a field is kept even if its
                // JSON name differs.
                return base.CreateProperties(type, memberSerialization).Where(property => wireFields.Contains(property.UnderlyingName)).ToList();
            }
        }
    }
}
