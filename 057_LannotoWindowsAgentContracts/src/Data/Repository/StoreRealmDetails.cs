/*
 * Describes a store realm entry with its entity details, machine name, numeric key check value and
 * latest version time.
 */
using System;

namespace Lannoto.WindowsAgent.Contracts.Data.Repository
{
    public class StoreRealmDetails
    {
        public StoreRealmDetails(string entityDetails, string machineName, long keyCheckValue, DateTime? latestVersion)
        {
            MachineName = machineName;
            EntityDetails = entityDetails;
            KeyCheckValue = keyCheckValue;
            LatestVersion = latestVersion;
        }

        public long KeyCheckValue { get; private set; }
        public string MachineName { get; private set; }
        public string EntityDetails { get; private set; }
        /// <summary>
        /// Unlike the other properties, this one stays publicly settable, and it may be null.
        /// </summary>
        public DateTime? LatestVersion { get; set; }
    }
}
