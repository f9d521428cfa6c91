/*
 * Declares a type that can render itself as a string for a friendly file.
 */
namespace Lannoto.Contracts.Interfaces.Serialization
{
    public interface IFriendlyFileSerializable
    {
        string SerializeForFriendlyFile();
    }
}
