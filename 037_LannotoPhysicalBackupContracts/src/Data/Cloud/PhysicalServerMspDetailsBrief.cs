/*
 * An MSP entity together with the list of its customer entities.
 */
using Lannoto.WindowsAgent.Contracts;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud
{
    public class PhysicalServerMspDetailsBrief
    {
        public EntityDetailsBrief MspDetails { get; set; }
        public List<EntityDetailsBrief> Customers { get; set; }
    }
}
