/*
 * Shared Json.NET settings that write property names in lowercase and format dates as yyyy-MM-dd
 * HH:mm:ss, plus a serializer built from them. For example, a property CreatedAt is written as
 * createdat. LogStreamingConfig's default record serializer uses these settings.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Mellania.Local.Devx
{
    class JsonConfig
    {
        public static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new LowercaseNamingStrategy()
            }
            ,DateFormatString = "yyyy-MM-dd HH:mm:ss"
        };

        public static readonly JsonSerializer DefaultSerializer = JsonSerializer.CreateDefault(JsonSerializerSettings);

        public class LowercaseNamingStrategy : NamingStrategy
        {
            /// <summary>
            /// Lowercases the whole name without adding separators; under Json.NET defaults, names
            /// set explicitly with JsonProperty are left as they are.
            /// </summary>
            protected override string ResolvePropertyName(string name)
            {
                return name.ToLowerInvariant();
            }
        }
    }
}
