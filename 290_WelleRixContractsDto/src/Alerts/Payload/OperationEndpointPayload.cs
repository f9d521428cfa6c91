/*
 * Plain payload linking an operation history record to an entity id.
 */
namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    public class OperationEndpointPayload
    {
        public string OperationHistoryId { get; set; }
        public string EntityId { get; set; }
    }
}
