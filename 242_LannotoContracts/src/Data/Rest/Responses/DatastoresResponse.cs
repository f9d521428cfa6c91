/*
 * REST response that extends BaseResponse with a serializable Datastores list of plain strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Dto;

namespace Lannoto.Contracts.Data.Rest.Responses
{
  [DataContract]
  public class DatastoresResponse : BaseResponse
  {
    [DataMember]
    public List<string> Datastores { get; set; }
  }
}
