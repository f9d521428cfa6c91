/*
 * Verdict for one activity entry: leave it, send an update, or remove it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lannoto.Providers.Activity
{
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    enum ActivityTarget
    {
        Skip,
        Update,
        Remove
    }
}
