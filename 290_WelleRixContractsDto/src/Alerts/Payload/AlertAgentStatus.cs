/*
 * Agent status alert payload that adds nothing to AlertPayloadBase.
 */
namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    public class AlertAgentStatus : AlertPayloadBase
    {
    }
}
