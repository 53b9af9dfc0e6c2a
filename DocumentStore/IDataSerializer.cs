/*
 * Declares byte-array serialization and typed deserialization used for stored documents.
 */
namespace DocumentStore
{
    public interface IDataSerializer
    {
        T Deserialize<T>(byte[] data);
        byte[] Serialize(object data);
    }
}
