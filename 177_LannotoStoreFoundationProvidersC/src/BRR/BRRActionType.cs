/*
 * Declares the recovery actions that can be recorded for an entity.
 */
namespace Lannoto.Store.Foundation.Providers.Common.BRR
{
    public enum BRRActionType
    {
        None,
        RebuildBlockReferences
    }
}
