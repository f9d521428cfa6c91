/*
 * Serializable batch that carries shared Job records, their InterimJobValues and related
 * ErrorMessage entries in one payload. Nothing in the class ties an entry in one list to an entry
 * in another.
 */
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public class JobErrorSync
    {
        [DataMember]
        public List<Vmb.SharedContracts.Data.Jobs.Job> Job { get; set; }

        [DataMember]
        public List<InterimJobValues> InterimJobs { get; set; }

        [DataMember]
        public List<ErrorMessage> ErrorMessages { get; set; }
    }
}
