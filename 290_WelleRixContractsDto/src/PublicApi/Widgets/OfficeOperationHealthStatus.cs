/*
 * Counts backup items by outcome and derives whole-number percentages from them. Counts arrive
 * through the constructor or the setters, and Total sums them. Percentage recomputes on every
 * read: it floors each share, lifts any nonzero share below 3 up to 3, takes the lifted amount
 * back from the largest shares, then hands out points lost to flooring one at a time, so the six
 * values add up to 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
// ReSharper disable ArrangeAccessorOwnerBody

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    [Serializable]
    [DataContract]
    public class OfficeOperationHealthStatus
    {
        public OfficeOperationHealthStatus()
        {
        }

        public OfficeOperationHealthStatus(int success,
            int failed,
            int never,
            int excludedFromSubscription,
            int suspendedBackups,
            int withWarnings)
        {
            Success = success;
            Failed = failed;
            NeverBackedup = never;
            ExcludedFromSubscription = excludedFromSubscription;
            SuspendedBackups = suspendedBackups;
            WithWarnings = withWarnings;
        }

        [DataMember]
        public int Success { get; set; }

        [DataMember]
        public int WithWarnings { get; set; }

        [DataMember]
        public int Failed { get; set; }

        [DataMember]
        public int NeverBackedup { get; set; }

        [DataMember]
        public int ExcludedFromSubscription { get; set; }

        [DataMember]
        public int SuspendedBackups { get; set; }

        /// <summary>
        /// Worked case: 97 succeeded, 2 failed and 1 never backed up floor to 97, 2 and 1. Failed
        /// and never are lifted to 3 with shortfalls of 1 and 2, and only one share exceeds 3, so
        /// success absorbs both and ends at 94.
        /// </summary>
        [DataMember]
        public OfficeBackUpHealthStatusPercentage Percentage
        {
            get
            {
                // No items means there is nothing to divide by, so no percentages are produced.
                if (Total == 0)
                {
                    return null;
                }

                var percent = new Dictionary<PercentageIdentifier, double>
                {
                    { PercentageIdentifier.Danger, Math.Floor((double)Failed / Total * 100) },
                    { PercentageIdentifier.Never, Math.Floor((double)NeverBackedup / Total * 100) },
                    { PercentageIdentifier.Success, Math.Floor((double)Success / Total * 100) },
                    { PercentageIdentifier.ExcludedFromSubscription, Math.Floor((double)ExcludedFromSubscription / Total * 100) },
                    { PercentageIdentifier.SuspendedBackups, Math.Floor((double)SuspendedBackups / Total * 100) },
                    { PercentageIdentifier.WithWarnings, Math.Floor((double)WithWarnings / Total * 100) }
                };

                var final = new Dictionary<PercentageIdentifier, double>();
                var remainders = new List<double>();

                foreach (var item in percent)
                {
                    final.Add(item.Key, item.Value);
                    // A share is lifted when a positive count floored to zero, or when the share
                    // lies strictly between 0 and 3; categories with a zero count stay at 0.
                    if ((item.Value <= 0 && (item.Key == PercentageIdentifier.Danger && Failed > 0 || item.Key == PercentageIdentifier.Never && NeverBackedup > 0 || item.Key == PercentageIdentifier.Success && Success > 0 || item.Key == PercentageIdentifier.WithWarnings && WithWarnings > 0 || item.Key == PercentageIdentifier.ExcludedFromSubscription && ExcludedFromSubscription > 0 || item.Key == PercentageIdentifier.SuspendedBackups && SuspendedBackups > 0)) || 
                        (item.Value > 0 && item.Value < 3))
                    {
                        double shortfall = 0;
                        
                        // The shortfall is 1, 2 or 3, since shares are whole numbers, and other
                        // shares repay it below.
                        shortfall += 3 - item.Value;
                        final[item.Key] = 3;
                        remainders.Add(shortfall);
                    }
                }
                // Largest shortfalls come first, so they pair with the largest shares below.
                if (remainders.Count > 1)
                {
                    remainders = remainders.OrderByDescending(x => x).ToList();
                }

                // Each shortfall is repaid by its own share only if enough shares exceed 3; when
                // there are no shortfalls this branch runs and changes nothing.
                if (final.Count(x => x.Value > 3) >= remainders.Count)
                {
                    var queueOfRemainders = new Queue<double>(remainders);
                    var orderedFinal = final.OrderByDescending(x => x.Value);

                    foreach (var item in orderedFinal)
                    {
                        if (queueOfRemainders.Any())
                        {
                            double deduction = queueOfRemainders.Dequeue();

                            final[item.Key] = item.Value - deduction;
                        }
                    }
                }
                else
                {
                    // Otherwise the single largest share repays all shortfalls, as in the 97/2/1
                    // case.
                    var keyWithHighestValue = final.OrderByDescending(x => x.Value).ToList()[0]; 
                    final[keyWithHighestValue.Key] = keyWithHighestValue.Value - remainders.Sum();
                }

                // These are the points lost to flooring; the repayments keep the sum unchanged, so
                // this is a whole number of 0 or more.
                double[] remainder = { 100 - final.Sum(x => x.Value)};
                // The keys are copied into a new dictionary, so final can change while they are
                // walked.
                var keys = final.Where(x => x.Value > 0).ToDictionary(x => x.Key, x => x.Value).Keys;

                if (remainder[0] <= 0)
                {
                    return new OfficeBackUpHealthStatusPercentage(
                        final[PercentageIdentifier.Never],
                        final[PercentageIdentifier.Success],
                        final[PercentageIdentifier.Danger],
                        final[PercentageIdentifier.ExcludedFromSubscription],
                        final[PercentageIdentifier.SuspendedBackups],
                        final[PercentageIdentifier.WithWarnings]);
                }

                // Gives one point to each positive share in turn until the remainder reaches 0.
                // For example, 1 failed, 1 never and 1 succeeded floor to 33 each, leaving 1 point
                // for the first key enumerated.
                do
                {
                    foreach (var key in keys.TakeWhile(key => remainder[0] > 0))
                    {
                        remainder[0] -= 1;
                        final[key] += 1;
                    }

                } while (remainder[0] > 0);

                return new OfficeBackUpHealthStatusPercentage(
                    final[PercentageIdentifier.Never],
                    final[PercentageIdentifier.Success],
                    final[PercentageIdentifier.Danger],
                    final[PercentageIdentifier.ExcludedFromSubscription],
                    final[PercentageIdentifier.SuspendedBackups],
                    final[PercentageIdentifier.WithWarnings]);
            }
        }

        [DataMember(EmitDefaultValue = true)]
        // ReSharper disable once MemberCanBePrivate.Global
        public string EntityId { get; set; }

        /// <summary>
        /// Divisor for every share in Percentage; when it is 0, Percentage returns null.
        /// </summary>
        [DataMember]
        public int Total => Success + Failed + NeverBackedup + ExcludedFromSubscription + SuspendedBackups +
                            WithWarnings;

        private enum PercentageIdentifier
        {
            Danger,
            Warning,
            Never,
            Success,
            ExcludedFromSubscription,
            SuspendedBackups,
            WithWarnings
        }
    }
}
