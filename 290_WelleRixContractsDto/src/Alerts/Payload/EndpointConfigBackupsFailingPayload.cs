/*
 * Plain payload pairing an endpoint manager id and an entity id with a config backup status value.
 */
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    public class EndpointConfigBackupsFailingPayload
    {
        public string EndpointManagerId { get; set; }
        public string EntityId { get; set; }
        public ConfigBackupStatus ConfigBackupStatus { get; set; }
    }
}
