/*
 * Decides whether two ICmcInstance values refer to the same connection by comparing the Domain,
 * ServerAddress and Username of their ConnectionDetails without regard to case, so duplicates can
 * be collapsed in hash sets, dictionaries or Distinct.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker.Helpers
{
    public class CmcEqualityComparer : IEqualityComparer<ICmcInstance>
    {
        public bool Equals(ICmcInstance x, ICmcInstance y)
        {
            // The same reference counts as equal, and that includes both being null; after that,
            // one null against a non-null value is unequal.
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;

            return
                x.ConnectionDetails.Domain.Equals(y.ConnectionDetails.Domain,
                    StringComparison.OrdinalIgnoreCase)
                && x.ConnectionDetails.ServerAddress.Equals(y.ConnectionDetails.ServerAddress,
                    StringComparison.OrdinalIgnoreCase)
                && x.ConnectionDetails.Username.Equals(y.ConnectionDetails.Username,
                    StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(ICmcInstance obj)
        {
            // Lower-casing the three fields before joining them means values that differ only in
            // case hash alike, as Equals requires; trimming also leaves surrounding spaces out of
            // the hash.
            return (obj.ConnectionDetails.Domain.Trim().ToLower()
                    + obj.ConnectionDetails.ServerAddress.Trim().ToLower()
                    + obj.ConnectionDetails.Username.Trim().ToLower())
                .GetHashCode();
        }
    }
}
