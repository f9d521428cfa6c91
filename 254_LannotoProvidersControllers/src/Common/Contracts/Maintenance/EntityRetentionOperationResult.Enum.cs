/*
 * Possible outcomes of retention on one entity: success, warning, failure, not run.
 */
namespace Lannoto.Providers.Controllers.Common.Contracts.Maintenance
{
    internal enum EntityRetentionOperationResult
    {
        Success,
        Warning,
        Fail,
        NotRun
    }
}
