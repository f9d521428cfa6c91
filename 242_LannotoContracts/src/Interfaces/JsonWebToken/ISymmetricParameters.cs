/*
 * Holds a symmetric cipher's key and initialization vector as settable byte arrays.
 */
namespace Lannoto.Contracts.Interfaces.JsonWebToken
{
    public interface ISymmetricParameters
    {
        byte[] InitializationVector { get; set; }
        byte[] Key { get; set; }
    }
}
