/*
 * How space is freed: whole entity, partial entity, or versions by cutoff.
 */
namespace Lannoto.Providers.Controllers.Common.Contracts.Maintenance
{
    internal enum FreeSpaceMethod
    {
        DeleteEntity,
        DeletePartialEntity,
        DeleteVersionsUsingCutoff
    }
}
