/*
 * Empty base contract for policy settings; KnownType lets the serializer carry a RetentionSettings
 * wherever PolicySettings is declared.
 */
using System.Runtime.Serialization;

using Lannoto.Contracts.Data.DataTransfer.Dedup.Versions;
using Lannoto.Common.Tracing.Formatters;


namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
  [DataContract]
  [KnownType(typeof(RetentionSettings))]
  public class PolicySettings
  {
  }
}
