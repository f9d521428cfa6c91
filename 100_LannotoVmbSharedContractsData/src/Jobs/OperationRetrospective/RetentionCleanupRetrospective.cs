/*
 * Carries only a list of password strings for a retention cleanup job.
 */
using System.Collections.Generic;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective
{
    public class RetentionCleanupRetrospective : BaseOperationRetrospective
    {
        public List<string> Passwords { get; set; }
    }
}
