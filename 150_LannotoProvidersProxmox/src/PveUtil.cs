/*
 * Helpers for Proxmox-style identifiers and host paths: splitting and building "storage:volume"
 * IDs, splitting a string at its first delimiter, and joining path pieces so that a slash on both
 * sides of a seam collapses to one.
 */
using System;
using System.Text.RegularExpressions;

namespace Lannoto.Providers.Proxmox;

public static class PveUtil
{
    /// <summary>
    /// Storage part: at least two characters, starting with a letter and ending with a letter or
    /// digit, with no colon, case-insensitive; everything after the first colon is the volume name.
    /// "store1:vm-100-disk-0" gives ("store1", "vm-100-disk-0"), while "a:x" does not match.
    /// </summary>
    public static readonly Regex VolumeIdPattern = new Regex(
        @"^([a-z][a-z0-9\-_\.]*[a-z0-9]):(.+)$",
        RegexOptions.IgnoreCase |
        RegexOptions.Compiled |
        RegexOptions.CultureInvariant);

    public const char HostDirSeparator = '/';

    public static bool TrySplitInTwo(char delimiter, string whole, out string[] parts)
    {
        // Splits at the first occurrence only: "a=b=c" with '=' yields "a" and "b=c".
        var pos = whole.IndexOf(delimiter);
        if (pos >= 0)
        {
            parts = [whole.Substring(0, pos), whole.Substring(pos + 1)];
            return true;
        }
        parts = null;
        return false;
    }

    public static (string storageId, string volumeName) SplitVolumeId(string volumeId)
    {
        var match = VolumeIdPattern.Match(volumeId);
        if (!match.Success)
            throw new ArgumentException($"Unable to parse volume ID '{volumeId}'");
        return (match.Groups[1].Value, match.Groups[2].Value);
    }

    public static string CreateVolumeId(string storageId, string volumeName) =>
        $"{storageId}:{volumeName}";

    public static string CombineHostPaths(string path1, string path2)
    {
        // A null or empty side returns the other unchanged. ("a/", "/b"), ("a", "/b") and ("a",
        // "b") all give "a/b"; only one slash is removed at the seam.
        if (string.IsNullOrEmpty(path1)) return path2;
        if (string.IsNullOrEmpty(path2)) return path1;
        var endsWithSlash = path1[path1.Length - 1] == HostDirSeparator;
        var startsWithSlash = path2[0] == HostDirSeparator;
        if (endsWithSlash && startsWithSlash)
            return path1 + path2.Substring(1);
        if (endsWithSlash || startsWithSlash)
            return path1 + path2;
        return path1 + HostDirSeparator + path2;
    }

    public static string CombineHostPaths(params string[] paths)
    {
        // Folds left through the two-argument overload; a single element is returned as is.
        if (paths is null || paths.Length == 0) return null;
        if (paths.Length == 1) return paths[0];
        string combined = CombineHostPaths(paths[0], paths[1]);
        for (int i = 2; i < paths.Length; i++)
            combined = CombineHostPaths(combined, paths[i]);
        return combined;
    }
}
