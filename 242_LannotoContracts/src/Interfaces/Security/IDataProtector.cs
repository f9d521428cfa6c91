/*
 * Declares protect and unprotect calls with byte-array and string overloads. Each takes an entropy
 * key and a localMachineScope flag that defaults to true when omitted.
 */
namespace Lannoto.Contracts.Interfaces.Security
{
    public interface IDataProtector
    {
        byte[] ProtectData(byte[] unprotectedData, byte[] entropyKey, bool localMachineScope = true);
        byte[] UnprotectData(byte[] protectedData, byte[] entropyKey, bool localMachineScope = true);
        string ProtectData(string unprotectedData, byte[] entropyKey, bool localMachineScope = true);
        string UnprotectData(string protectedData, byte[] entropyKey, bool localMachineScope = true);
    }
}
