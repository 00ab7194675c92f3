// Stand-in for Baxi.NewtonSoft.Json, the BAXI library's own copy of Json.NET: only what the program
// calls, handed on to the Newtonsoft.Json package.
using System;
using System.Reflection;
using Newtonsoft.Json.Serialization;
using N = Newtonsoft.Json;

namespace Baxi.NewtonSoft.Json
{
    public enum Formatting { None, Indented }

    public enum NullValueHandling { Include, Ignore }

    public class JsonSerializerSettings
    {
        public NullValueHandling NullValueHandling { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonPropertyAttribute : Attribute
    {
        public JsonPropertyAttribute(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }

    public static class JsonConvert
    {
        public static string SerializeObject(object value)
        {
            return SerializeObject(value, Formatting.None, new JsonSerializerSettings());
        }

        public static string SerializeObject(object value, Formatting formatting, JsonSerializerSettings settings)
        {
            return N.JsonConvert.SerializeObject(value, (N.Formatting)formatting, Convert(settings));
        }

        public static T DeserializeObject<T>(string value, params N.JsonConverter[] converters)
        {
            N.JsonSerializerSettings settings = Convert(new JsonSerializerSettings());
            settings.Converters = converters;
            return N.JsonConvert.DeserializeObject<T>(value, settings);
        }

        private static N.JsonSerializerSettings Convert(JsonSerializerSettings settings)
        {
            return new N.JsonSerializerSettings
            {
                NullValueHandling = (N.NullValueHandling)settings.NullValueHandling,
                ContractResolver = Resolver
            };
        }

        private static readonly PropertyNameResolver Resolver = new PropertyNameResolver();

        private class PropertyNameResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, N.MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                JsonPropertyAttribute name = member.GetCustomAttribute<JsonPropertyAttribute>();
                if (name != null)
                {
                    property.PropertyName = name.PropertyName;
                }
                return property;
            }
        }
    }
}

namespace Baxi.NewtonSoft.Json.Converters
{
    public class ExpandoObjectConverter : Newtonsoft.Json.Converters.ExpandoObjectConverter
    {
    }
}
