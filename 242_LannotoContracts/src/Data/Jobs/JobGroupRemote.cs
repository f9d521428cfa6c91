using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// Pairs a job group with the address of the client that sent it, so the receiving server knows
    /// who asked for the run.
    /// </summary>
    [DataContract]
    public class JobGroupRemote
    {
        /// <summary>
        /// JobGroup to be run on remote server
        /// </summary>
        [DataMember]
        public JobGroup JobGroup { get; set; }

        /// <summary>
        /// IP address of calling client
        /// </summary>
        [DataMember]
        public string CallerAddress { get; set; }
    }
}
