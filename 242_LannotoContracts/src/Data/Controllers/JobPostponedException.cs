/*
 * Exception that reports a postponed job, with the reason and an error message.
 */
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Contracts.Data.Controllers
{
    public class JobPostponedException : Exception
    {
        public PostponedReason PostponedReason { get; set; }

        public ErrorMessage ErrorMessage { get; set; }

        /// <summary>
        /// The error message comes first here, although the property declared first is
        /// PostponedReason.
        /// </summary>
        public JobPostponedException(ErrorMessage errorMessage, PostponedReason postponedReason)
        {
            PostponedReason = postponedReason;
            ErrorMessage = errorMessage;
        }
    }
}
