/*
 * Single writable switch for checking certificate revocation lists.
 */
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface ISecurityOptions : IOptions
    {
        bool CheckCertificateRevocationList { get; set; }
    }
}
