/*
 * Working directory paths: temporary, working and verification folders, all read-only strings.
 */
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IOperativeOptions : IOptions
    {
        string TempFolder { get; }
        string WorkingFolder { get; }
        string VerificationFolder { get; }
    }
}
