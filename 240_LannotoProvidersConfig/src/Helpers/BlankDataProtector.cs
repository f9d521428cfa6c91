using Lannoto.Base.Security;
using Lannoto.Contracts.Interfaces.Security;


namespace Lannoto.Providers.Config.Helpers
{
    /// <summary>
    /// Implements IDataProtector without encryption, so stored settings stay readable as written
    /// and round-trip unchanged; entropyKey and localMachineScope are never read.
    /// </summary>
    public class BlankDataProtector : IDataProtector
    {
        #region IDataProtector Members

        /// <summary>
        /// Send back the plain bytes
        /// </summary>
        public byte[] ProtectData(byte[] unprotectedData, byte[] entropyKey, bool localMachineScope = true)
        {
            // The caller's array itself comes back, not a copy, so later changes to either are
            // seen by both; null returns null.
            return unprotectedData;
        }

        /// <summary>
        /// send back the same bytes
        /// </summary>
        public byte[] UnprotectData(byte[] protectedData, byte[] entropyKey, bool localMachineScope = true)
        {
            return protectedData;
        }

        /// <summary>
        /// send back the same string
        /// </summary>
        public string ProtectData(string unprotectedData, byte[] entropyKey, bool localMachineScope = true)
        {
            // Returns the same string reference; null and empty pass through unchanged.
            return unprotectedData;
        }

        /// <summary>
        /// Send back the same data
        /// </summary>
        public string UnprotectData(string protectedData, byte[] entropyKey, bool localMachineScope = true)
        {
            return protectedData;
        }

        #endregion
    }
}
