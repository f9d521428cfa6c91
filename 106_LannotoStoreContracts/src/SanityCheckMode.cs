/*
 * Sanity check strictness; Normal is zero and thus the default.
 */
namespace Lannoto.Store.Contracts
{
    public enum SanityCheckMode
    {
        Normal,
        Paranoid
    }
}
