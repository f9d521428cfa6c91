/*
 * A per-VM retention setting in days, serialized by data contract and keyed by ID through
 * IIdentifiable.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.Config
{
  [DataContract]
  public class VirtualMachineRetentionPolicy : IIdentifiable
  {
    [DataMember]
    public string ID { get; set; }


    [DataMember]
    public string ClusterId { get; set; }

    [DataMember]
    public string VmDbId { get; set; }

    [DataMember]
    public string VmSystemId { get; set; }

    [DataMember]
    public int RetentionDays { get; set; }

    /// <summary>
    /// Backing field for Entity. Once the getter fills it, it is cached, and later changes to
    /// ClusterId or VmSystemId do not rebuild it.
    /// </summary>
    private EntityIdentifier entity;

    [DataMember]
    public EntityIdentifier Entity
    {
      get
      {
        // The getter builds a VirtualMachineIdentifier only when none is stored and VmSystemId is
        // non-empty. Otherwise it returns null.
        if (entity == null && !string.IsNullOrEmpty(VmSystemId))
        {
          entity = new VirtualMachineIdentifier((string)null, ClusterId, VmSystemId);
        }

        return entity;
      }
      set { entity = value; }
    }
  }
}
