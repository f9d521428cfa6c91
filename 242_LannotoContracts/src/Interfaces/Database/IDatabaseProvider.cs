/*
 * Exposes a database context for T wrapped in a Shell.
 */
using Lannoto.Contracts.Helpers;

namespace Lannoto.Contracts.Interfaces.Database
{
    public interface IDatabaseProvider<T> where T : class
    {
        Shell<IContext<T>> DbContext { get; }
    }
}
