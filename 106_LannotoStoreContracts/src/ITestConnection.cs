namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Interface used only for testing connection to backup locations.
    /// </summary>
    public interface ITestConnection
    {
        /// <summary>
        /// Performs connection and basic functions test for the configured backup locations.
        /// </summary>
        /// <param name="productProtocolVersion">Store protocol client version</param>
        void TestConnection(Common.Backup.ProductProtocolVersion productProtocolVersion);
    }
}
