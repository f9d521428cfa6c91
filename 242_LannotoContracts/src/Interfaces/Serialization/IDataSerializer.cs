/*
 * Declares generic string serialization and deserialization, with an optional camel-case flag for
 * serializing.
 */
namespace Lannoto.Contracts.Interfaces.Serialization
{
    public interface IDataSerializer
    {
        T Deserialize<T>(string data);

        string Serialize<T>(T obj, bool toCamelCase = false);
    }
}
