/*
 * Names a realm and the version timestamps to remove from it, with no serialization attributes.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Data
{
    public class VersionsToDelete
    {
        public Guid RealmId { get; set; }

        public List<DateTime> TimeStamps { get; set; } 
    }
}
