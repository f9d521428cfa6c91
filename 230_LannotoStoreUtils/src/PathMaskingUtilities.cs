/*
 * Masks text in paths with MaskingHelper.MaskEveryTwoCharacters, either a whole string or every
 * occurrence of one part inside a full path.
 */
using System;
using Lannoto.Common.Utils.Masking;

namespace Lannoto.Store.Utils
{
    public static class PathMaskingUtilities
    {
        public static string MaskPath(string stringToMask)
        {
            return MaskingHelper.MaskEveryTwoCharacters(stringToMask);
        }

        public static string MaskPartialPath(string fullPath, string partToMask)
        {
            // A null or empty full path is returned unchanged; otherwise string.Replace swaps
            // every occurrence, and an empty partToMask makes it throw ArgumentException.
            if (string.IsNullOrEmpty(fullPath))
                return fullPath;

            var maskedPartToMask = MaskingHelper.MaskEveryTwoCharacters(partToMask);

            return fullPath.Replace(partToMask, maskedPartToMask);
        }
    }
}
