using System.Text;
using DocumentStore;
using Newtonsoft.Json;

namespace JobStores
{
    /// <summary>
    /// Writes documents as UTF-8 JSON: compact in the job store, indented where people read them.
    /// </summary>
    public class JsonDocumentSerializer : IDataSerializer, IIndentedSerializer
    {
        public byte[] Serialize(object data) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));

        public T Deserialize<T>(byte[] data) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));

        public byte[] SerializeIndented<T>(T data) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data, Formatting.Indented));
    }

    public interface IIndentedSerializer
    {
        byte[] SerializeIndented<T>(T data);
    }
}
