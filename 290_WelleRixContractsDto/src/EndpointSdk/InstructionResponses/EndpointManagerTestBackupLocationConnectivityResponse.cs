/*
 * Response to a connectivity test of a backup location, giving the test result and the customers
 * associated with that location.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerTestBackupLocationConnectivityResponse
    {
        [DataMember]
        public TestBackupLocationConnectivityResult TestBackupLocationConnectivityResult { get; set; }

        [DataMember]
        public List<BackupLocationCustomer> Customers { get; set; }
    }
}
