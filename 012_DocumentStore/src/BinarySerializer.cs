using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace DocumentStore
{
    internal class BinarySerializer : IDataSerializer
    {
        public byte[] Serialize(object data)
        {
            using (var ms = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(ms, data);
                return ms.ToArray();
            }
        }

        public TData Deserialize<TData>(byte[] serializedData)
        {
            using (var ms = new MemoryStream(serializedData))
            {
                ms.Position = 0;
                var formatter = new BinaryFormatter();
                return (TData)formatter.Deserialize(ms);
            }
        }
    }
}
