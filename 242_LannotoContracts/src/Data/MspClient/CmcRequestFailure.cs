namespace Lannoto.Contracts.Data.MspClient
{
    /// <summary>
    /// HaltedByRule is 0, so a default value of this type means HaltedByRule.
    /// </summary>
    public enum CmcRequestFailure
    {
        HaltedByRule,
        InvalidCertificate,
        // Appended for the MSP client (294), which names them.
        GateFailure
    }
}
