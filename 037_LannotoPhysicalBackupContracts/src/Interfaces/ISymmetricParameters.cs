/*
 * Carries the key and initialization vector byte arrays for a symmetric cipher.
 */
namespace Lannoto.PhysicalBackup.Contracts.Interfaces
{
    public interface ISymmetricParameters
    {
        byte[] InitializationVector { get; set; }
        byte[] Key { get; set; }
    }
}
