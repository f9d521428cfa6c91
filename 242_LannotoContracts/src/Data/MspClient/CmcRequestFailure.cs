namespace Lannoto.Contracts.Data.MspClient
{
    /// <summary>
    /// HaltedByRule is 0, so a default value of this type means HaltedByRule.
    /// </summary>
    public enum CmcRequestFailure
    {
        HaltedByRule,
        InvalidCertificate
    }
}
