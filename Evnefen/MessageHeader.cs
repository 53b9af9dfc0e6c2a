/*
 * Header carried with each message, holding its type, correlation id and service.
 */
using Newtonsoft.Json;

namespace Evnefen {
    internal class MessageHeader {
        public readonly MessageType Type;
        [JsonProperty(PropertyName = "CorrelationId")]
        public readonly int Id;
        [JsonProperty(PropertyName = "Address")]
        public readonly string Service;

        public MessageHeader(MessageType type, int id, string service) {
            Type = type;
            Id = id;
            Service = service;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so only Message and Request headers need a non-null
        /// Service. Every other type is valid as it is.
        /// </summary>
        [JsonIgnore]
        internal bool IsValid => Type != MessageType.Message && Type != MessageType.Request || Service != null;
    }
}
