/*
 * Trait categories, stored as int, that every ITraits object reports through Category.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts.Tracing;

namespace Lannoto.Store.Contracts.TraitDefinitions
{
    public enum CategoryTraits : int
    {
        Service,
        Operation,
        SanityCheck,
        RunnerProcess
    }
}
