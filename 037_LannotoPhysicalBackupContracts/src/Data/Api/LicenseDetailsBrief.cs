/*
 * Summary of a license: the key, its edition, an optional trial expiry date, and whether it is
 * registered on CMC.
 */
using System;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    public class LicenseDetailsBrief
    {
        public string LicenseKey { get; set; }

        public KeyEditions LicenseKeyEdition { get; set; }

        public DateTime? TrialExpiryDate { get; set; }

        public bool IsRegisteredOnCmc { get; set; }
    }
}
