/*
 * Describes a license as a data contract: the owning entity and agent ids, the verification result
 * with a numeric reason and a text, the edition as a code and a name, the trial window and days
 * left, capacity limits, feature permission flags, and deactivation and expiry state. Only members
 * marked DataMember are included in data-contract serialization. Inherited members come from
 * BaseBrief.
 */
using System;
using System.Runtime.Serialization;
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class LicenseBrief : BaseBrief
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string AgentId { get; set; }
        /// <summary>
        /// Are all licensing parameters correct?
        /// </summary>
        [DataMember]
        public bool Verified { get; set; }

        /// <summary>
        /// The numeric reason sits beside the description string below. Each is a separate
        /// property, so a reader should not assume that setting one sets the other.
        /// </summary>
        [DataMember]
        public int VerificationFailedReason { get; set; }
        [DataMember]
        public string VerificationFailedReasonDescription { get; set; }

        [DataMember]
        public int Edition { get; set; }

        [DataMember]
        public string EditionName { get; set; }

        /// <summary>
        /// The trial dates are nullable, so a license with no trial shows null rather than a
        /// default date. TrialDaysLeft below is a plain int and reads 0 when never set.
        /// </summary>
        [DataMember]
        public DateTime? TrialStartDate { get; set; }

        [DataMember]
        public DateTime? TrialEndDate { get; set; }

        [DataMember]
        public int TrialDaysLeft { get; set; }

        /// <summary>
        /// number of guests
        /// </summary>
        [DataMember]
        public int AllowedGuests { get; set; }

        /// <summary>
        /// days of back in time restore supported
        /// </summary>
        [DataMember]
        public int AllowedBackInTimeRestore { get; set; }

        [DataMember]
        public bool AllowRestoreAs { get; set; }

        [DataMember]
        public bool AllowRestoreImport { get; set; }

        [DataMember]
        public bool AllowFileLevelRestore { get; set; }

        [DataMember]
        public bool AllowClusterSupport { get; set; }

        [DataMember]
        public bool AllowEncryption { get; set; }

        [DataMember]
        public bool AllowExchangeRestore { get; set; }

        [DataMember]
        public bool AllowOffsiteCopies { get; set; }

        [DataMember]
        public bool AllowCmc { get; set; }

        [DataMember]
        public bool ExpiredCmc { get; set; }

        [DataMember]
        public bool Spla { get; set; }
        [DataMember]
        public bool Spla2 { get; set; }
        [DataMember]
        public DateTime? SmaExpiryDate { get; set; }
        [DataMember]
        public bool Deactivated { get; set; }
        [DataMember]
        public bool Disconnected { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays distinct from zero days, which TrialDaysLeft cannot
        /// express.
        /// </summary>
        [DataMember]
        public int? DeactivationDays { get; set; }
        [DataMember]
        public DateTime? DeactivationDate { get; set; }
    }
}
