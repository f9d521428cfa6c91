/*
 * Request to generate an access key for an entity and consumer type, with a ReplaceConsumer flag.
 */
using System.ComponentModel.DataAnnotations;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Access
{
  public class GenerateAccessKey
  {
    public string EntityId { get; set; }
    public ConsumerType ConsumerType { get; set; }
    public bool ReplaceConsumer { get; set; }
  }
}
