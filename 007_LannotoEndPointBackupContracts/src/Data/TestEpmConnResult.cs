/*
 * Result of a connection test, naming the MSP and its manager and any issue found.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class TestEpmConnResult
    {        
        public string MspName { get; set; }
        public string MspManagerName { get; set; }
        public EpmConnIssue EpmConnIssue { get; set; }
    }
}
