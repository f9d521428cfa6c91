/*
 * Holds the six health percentages of one backup operation. OfficeOperationHealthStatus.Percentage
 * builds it, passing its adjusted whole-number values through the constructor.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    using System.Runtime.Serialization;

    public class OfficeBackUpHealthStatusPercentage
    {
        /// <summary>
        /// The parameter order differs from the property order; Danger receives the share of failed
        /// items, as OfficeOperationHealthStatus maps it.
        /// </summary>
        public OfficeBackUpHealthStatusPercentage(
            double never,
            double success,
            double danger,
            double excludedFromSubscription,
            double suspendedBackups,
            double withWarnings)
        {
            Never = never;
            Success = success;
            Danger = danger;
            ExcludedFromSubscription = excludedFromSubscription;
            SuspendedBackups = suspendedBackups;
            WithWarnings = withWarnings;
        }

        [DataMember]
        public double Never { get; set; }

        [DataMember]
        public double Success { get; set; }

        [DataMember]
        public double Danger { get; set; }

        [DataMember]
        public double ExcludedFromSubscription { get; set; }

        [DataMember]
        public double SuspendedBackups { get; set; }

        [DataMember]
        public double WithWarnings { get; set; }
    }
}
