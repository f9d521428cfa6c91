/*
 * Immutable set of four compliance percentages, set once through the constructor and exposed as
 * get-only data members.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Compliance
{
    [DataContract]
    [System.Serializable]
    public class ComplianceOverview
    {
        /// <summary>
        /// Stores each value as passed, with no range check and no check that the four add up to
        /// 100. For example, 50, 30, 10 and 5 are kept as they are.
        /// </summary>
        public ComplianceOverview(double compliantPercentage, double warningPercentage, double nonCompliantPercentage, double withoutPolicyPercentage)
        {
            CompliantPercentage = compliantPercentage;
            WarningPercentage = warningPercentage;
            NonCompliantPercentage = nonCompliantPercentage;
            WithoutPolicyPercentage = withoutPolicyPercentage;
        }

        [DataMember]
        public double CompliantPercentage { get; }

        [DataMember]
        public double WarningPercentage { get; }

        [DataMember]
        public double NonCompliantPercentage { get; }

        [DataMember]
        public double WithoutPolicyPercentage { get; }
    }
}
