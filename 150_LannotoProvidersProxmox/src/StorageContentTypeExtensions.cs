/*
 * Turns any enum value into its name, lowercased with invariant culture.
 */
using System;

namespace Lannoto.Providers.Proxmox;

internal static class StorageContentTypeExtensions
{
    public static string ToLowerInvariant<StorageContentType>(this StorageContentType value)
        where StorageContentType : struct, Enum => value.ToString().ToLowerInvariant();
}
