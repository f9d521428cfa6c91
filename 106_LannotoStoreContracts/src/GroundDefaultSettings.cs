/*
 * Shared constants: a root folder name and a seven-day default immutable period.
 */
using System;

namespace Lannoto.Store.Contracts
{
    public static class GroundDefaultSettings
    {
        public const string RENTEVAN9RootFolderName = "VMB9";
        public static readonly TimeSpan DefaultImmutablePeriod = TimeSpan.FromDays(7);
    }
}
