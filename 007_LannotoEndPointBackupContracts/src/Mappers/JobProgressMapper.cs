/*
 * Converts a job's progress snapshot into a WelleRix endpoint activity record, labelled with the
 * endpoint and endpoint manager ids and names that the caller supplies.
 */
using WelleRix.Contracts.Dto.Activity.Endpoint;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Mappers;

namespace Lannoto.EndPointBackup.Contracts.Mappers {
    public static class JobProgressMapper {
        public static EndpointActivity ToEndpointActivity(this JobProgress jobProgress, 
            string endpointId, string endpointName, string epmName, string epmId) {
            if (jobProgress == null) {
                return null;
            }
            // Null progress gives null. Progress uses a fixed 0 to 100 scale with the percentage
            // as Current. Both the status and the job result come from the same JobStatus, and the
            // sub-operation type is always Undefined.
            return new EndpointActivity {
                Status = jobProgress.JobStatus.ToOperationControllerStatus(),
                Progress = new EndpointProgress {
                    Total = 100,
                    AllowAbort = jobProgress.AllowAbort,
                    Current = jobProgress.Progress.Percentage,
                    ShowMarquee = jobProgress.Progress.ShowMarquee,
                    CurrentOperationCode = jobProgress.Progress.JobCode
},
                Job = new EndpointJob {
                    Id = jobProgress.Id,
                    EndpointName = endpointName,
                    EndpointId = endpointId,
                    EndpointManagerName = epmName,
                    EndpointManagerId = epmId,
                    SubOperationType = WelleRix.Contracts.Dto.Enums.Common.EndpointSubOperationType.Undefined,
                    OperationType = jobProgress.JobOperationType.ToEndpointOperationType(),
                    Result = jobProgress.JobStatus.ToEndpointJobResult()
                }
            };
        }
    }
}
