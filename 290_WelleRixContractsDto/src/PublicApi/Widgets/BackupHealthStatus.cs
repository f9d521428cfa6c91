/*
 * Carries backup health counts for one entity and turns them into four whole-number percentages
 * for display. BackupHealthStatus holds ten outcome counters whose sum is Total. Its Percentage
 * getter groups them into danger, warning, never and success buckets and floors each share. It
 * lifts any non-empty bucket below 3 up to 3, takes the added points back from the largest
 * buckets, then hands out the rounding shortfall so the four add up to 100. HealthStatus bundles
 * BackupHealthStatus values for backup, offsite copy, verification and replication, each in plain,
 * physical-server and total form.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    [Serializable]
    [DataContract]
    public class BackupHealthStatus
    {
        private enum PercentageIdentifier
        {
            Danger,
            Warning,
            Never,
            Success
        };

        [DataMember(EmitDefaultValue = true)]
        public string Name { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public StructureNodeType Type { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string EntityId { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string AgentId { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string HostId { get; set; }
        /// <summary>
        /// Recomputed from the ten counters on every read, so it cannot drift from them; it is the
        /// denominator for every bucket in Percentage.
        /// </summary>
        [DataMember]
        public int Total => Success + SuccessWithWarning + Failed + NeverBackedup + Missed +
            Disconnected + SmaInactive + InvalidLicense + Paused + NotSet;
        [DataMember]
        public int Success { get; set; }
        [DataMember]
        public int SuccessWithWarning { get; set; }
        [DataMember]
        public int Failed { get; set; }
        [DataMember]
        public int NeverBackedup { get; set; }
        [DataMember]
        public int Missed { get; set; }
        [DataMember]
        public int Disconnected { get; set; }
        [DataMember]
        public int SmaInactive { get; set; }
        [DataMember]
        public int InvalidLicense { get; set; }
        [DataMember]
        public int NotSet { get; set; }
        [DataMember]
        public int Paused { get; set; }

        /// <summary>
        /// Returns null when Total is zero, which also keeps the divisions below from turning into
        /// 0/0 and producing NaN.
        /// </summary>
        [DataMember]
        public BackUpHealthStatusPercentage Percentage
        {
            get
            {
                if (Total == 0)
                {
                    return null;
                }

                // Floored raw shares keyed by bucket; because each is floored, their sum can fall
                // short of 100, and the remainder step later makes that up.
                Dictionary<PercentageIdentifier, double> percentageColumns = new Dictionary<PercentageIdentifier, double>();

                percentageColumns.Add
                    (
                    PercentageIdentifier.Danger,
                    Math.Floor((double)(Failed +
                                        Missed +
                                        Disconnected +
                                        SmaInactive +
                                        InvalidLicense) / Total * 100)
                    );


                percentageColumns.Add
                    (
                     PercentageIdentifier.Warning,
                     Math.Floor((double)(SuccessWithWarning + Paused) / Total * 100)
                    );

                percentageColumns.Add
                    (
                     PercentageIdentifier.Never,
                     Math.Floor((double)(NeverBackedup + NotSet) / Total * 100)
                    );

                percentageColumns.Add
                    (
                     PercentageIdentifier.Success,
                     Math.Floor((double)Success / Total * 100)
                    );


                // percentageColumnsReport is the working copy that gets adjusted, and toDistribute
                // records how many points each lifted bucket borrowed.
                var percentageColumnsReport = new Dictionary<PercentageIdentifier, double>();
                List<double> toDistribute = new List<double>();

                foreach (var item in percentageColumns)
                {
                    percentageColumnsReport.Add(item.Key, item.Value);

                    // Because && binds tighter than ||, this reads as: a non-empty bucket that
                    // floored to 0, or any bucket strictly between 0 and 3. Either way the bucket
                    // is raised to 3 and the added points are recorded, while a bucket with no
                    // counts stays at 0. Example: Failed 1 out of 100 gives Danger 1, which is
                    // lifted to 3 with 2 points owed.
                    if (item.Value <= 0 && 
                       (item.Key == PercentageIdentifier.Danger && (Failed + Missed + Disconnected + SmaInactive + InvalidLicense) > 0 ||
                        item.Key == PercentageIdentifier.Warning && (SuccessWithWarning + Paused) > 0 ||
                        item.Key == PercentageIdentifier.Never && (NeverBackedup + NotSet) > 0 ||
                        item.Key == PercentageIdentifier.Success && Success > 0) ||
                        !(item.Value <= 0) && !(item.Value >= 3))
                    {
                        double temp = 0;
                        temp += (3 - item.Value);
                        percentageColumnsReport[item.Key] = 3;
                        toDistribute.Add(temp);
                    }
                }

                // Sorting largest first pairs the biggest debts with the biggest buckets in the
                // paying loop below.
                if (toDistribute.Count > 1)
                {
                    toDistribute = toDistribute.OrderByDescending(x => x).ToList();
                }


                // When at least as many buckets sit above 3 as there are debts, each debt is taken
                // from a different bucket, largest from largest. Floors are whole numbers, so a
                // bucket above 3 is at least 4 and a debt is at most 3, which leaves the bucket
                // positive. Example: Success 96, Failed 1, SuccessWithWarning 3 out of 100 gives
                // Success 96 - 2 = 94, Warning 3, Danger 3.
                if (percentageColumnsReport.Count(x => x.Value > 3) >= toDistribute.Count)
                {
                    var toDistributeQueue = new Queue<double>(toDistribute);

                    // OrderByDescending buffers its source when enumeration starts, so writing to
                    // the dictionary inside this loop does not disturb the iteration.
                    foreach (var x in percentageColumnsReport.OrderByDescending(x => x.Value))
                    {
                        if (toDistributeQueue.Any())
                        {
                            var fromQueue = toDistributeQueue.Dequeue();

                            percentageColumnsReport[x.Key] = x.Value - fromQueue;
                        }
                    }
                }
                else
                {
                    // Otherwise the single largest bucket pays every debt. Example: Success 98,
                    // Failed 1, SuccessWithWarning 1 out of 100 gives two debts of 2 but only one
                    // bucket above 3, so Success becomes 98 - 4 = 94.
                    KeyValuePair<PercentageIdentifier, double> first = percentageColumnsReport.OrderByDescending(x => x.Value).ToList()[0];

                    percentageColumnsReport[first.Key] = first.Value - toDistribute.Sum();
                }

                // Lifting and paying back cancel out, so this sum equals the sum of the floors,
                // which is at most 100; the remainder is the rounding loss and is not negative.
                double[] remainder = { 100 - percentageColumnsReport.Sum(x => x.Value) };

                // Only positive buckets receive remainder points, so an empty bucket stays at 0.
                // The keys come from a separate dictionary, so incrementing
                // percentageColumnsReport below does not change this sequence.
                IEnumerable<PercentageIdentifier> keys = percentageColumnsReport.Where(x => x.Value > 0).ToDictionary(x => x.Key, x => x.Value).Keys;

                // Each pass gives one point to each positive bucket in turn and stops as soon as
                // remainder reaches 0. Example: Success 5 and Failed 2 out of 7 floor to 71 and
                // 28, which leaves 1 point for the first positive key visited.
                if (remainder[0] > 0)
                {
                    do
                    {
                        foreach (PercentageIdentifier key in keys.TakeWhile(key => remainder[0] > 0))
                        {
                            remainder[0]--;
                            percentageColumnsReport[key]++;
                        }
                    } while (remainder[0] > 0);
                }

                // The arguments follow the constructor's parameter order: never, success, warning,
                // danger.
                return new BackUpHealthStatusPercentage(
                    percentageColumnsReport[PercentageIdentifier.Never],
                    percentageColumnsReport[PercentageIdentifier.Success],
                    percentageColumnsReport[PercentageIdentifier.Warning],
                    percentageColumnsReport[PercentageIdentifier.Danger]
                    );
            }
        }
    }

    /// <summary>
    /// Groups the backup health breakdowns for one entity, with each category given as a plain, a
    /// physical-server and a total BackupHealthStatus.
    /// </summary>
    [Serializable]
    [DataContract]
    public class HealthStatus
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public StructureNodeType Type { get; set; }
        [DataMember]
        public string EntityId { get; set; }
        [DataMember]
        public string AgentId { get; set; }
        [DataMember]
        public AgentType? AgentType { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public BackupHealthStatus Backup { get; set; }
        [DataMember]
        public BackupHealthStatus PhysicalServerBackup { get; set; }
        [DataMember]
        public BackupHealthStatus TotalBackup { get; set; }
        [DataMember]
        public BackupHealthStatus OffsiteCopy { get; set; }
        [DataMember]
        public BackupHealthStatus PhysicalServerOffsiteCopy { get; set; }
        [DataMember]
        public BackupHealthStatus TotalOffsiteCopy { get; set; }
        [DataMember]
        public BackupHealthStatus Verification { get; set; }
        [DataMember]
        public BackupHealthStatus PhysicalServerVerification { get; set; }
        [DataMember]
        public BackupHealthStatus TotalVerification { get; set; }
        [DataMember]
        public BackupHealthStatus Replication { get; set; }
        [DataMember]
        public BackupHealthStatus PhysicalServerReplication { get; set; }
        [DataMember]
        public BackupHealthStatus TotalReplication { get; set; }

        [DataMember]
        public bool HasMutedVms { get; set; }
    }
    
    /// <summary>
    /// Holds the four bucket percentages built by BackupHealthStatus.Percentage, where the
    /// remainder step brings their sum to 100.
    /// </summary>
    public class BackUpHealthStatusPercentage
    {
        public BackUpHealthStatusPercentage(double never, double success, double warning, double danger)
        {
            this.Never = never;
            this.Success = success;
            this.Warning = warning;
            this.Danger = danger;
        }
        [DataMember]
        public double Never { get; set; }
        [DataMember]
        public double Success { get; set; }
        [DataMember]
        public double Warning { get; set; }
        [DataMember]
        public double Danger { get; set; }
    }
}
