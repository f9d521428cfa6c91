/*
 * A disposable operation that frees space, returns a retention result, and reports the passwords
 * it used.
 */
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using System;

namespace Lannoto.Providers.Controllers.Common.Operations
{
    public interface IFreeSpaceWizardOperation : IDisposable
    {
        RetentionOperationResult FreeSpace();
        IEnumerable<string> GetUsedPasswords();
    }
}
