/*
 * Converts message payloads to and from UTF-8 JSON. Byte arrays pass through unchanged in both
 * directions.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Evnefen {
    public class JsonSerializer : IDataSerializer {
        public JsonSerializer() {
            // This sets process-wide JsonConvert defaults: enums are written as names, properties
            // use camelCase, and null values are left out. Every other JsonConvert call in the
            // process then uses them too.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings {
                Converters = {new StringEnumConverter()},
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        public byte[] Serialize(object data) {
            return data as byte[] ?? JsonConvert.SerializeObject(data).Bytes();
        }

        public object Deserialize(byte[] data, Type type) {
            if (type == typeof(byte[])) {
                return data;
            }

            return JsonConvert.DeserializeObject(data.String(), type);
        }

        public T Deserialize<T>(byte[] data) {
            if (typeof(T) == typeof(byte[])) {
                return (T)(object)data;
            }

            return JsonConvert.DeserializeObject<T>(data.String());
        }
    }
}
