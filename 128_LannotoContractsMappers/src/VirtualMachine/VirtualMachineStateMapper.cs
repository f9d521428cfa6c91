/*
 * Turns CDP enum settings into numbers, text and time spans. The maximum backup frequency becomes
 * a minute count or a display string, and the application-consistency setting becomes a milestone
 * interval in minutes or as a TimeSpan. Values without a case fall back to fifteen minutes for
 * frequency and sixty minutes for consistency. The TimeSpan form handles Never before it reaches
 * the minute switch.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Cdp;

namespace Lannoto.Contracts.Mappers.VirtualMachine
{
    public static class VirtualMachineStateMapper
    {

        /// <summary>
        /// Returns the minutes between backups; for example, EveryFourHours gives 4 × 60 = 240.
        /// </summary>
        public static int ToCdpFrequency(this CdpMaxFrequency cdpMaxFrequency)
        {
            switch (cdpMaxFrequency)
            {
                case CdpMaxFrequency.EveryFiveMinutes:
                    return 5;
                case CdpMaxFrequency.EveryFifteenMinutes:
                    return 15;
                case CdpMaxFrequency.EveryThirtyMinutes:
                    return 30;
                case CdpMaxFrequency.EveryHour:
                    return 60;
                case CdpMaxFrequency.EveryFourHours:
                    return 240;
                case CdpMaxFrequency.EveryEightHours:
                    return 480;
                case CdpMaxFrequency.EveryTwelveHours:
                    return 720;
                // Any value without a case gets 15 minutes, the same as EveryFifteenMinutes.
                default:
                    return 15;
            }
        }

        /// <summary>
        /// The default text matches EveryFifteenMinutes, in line with the 15-minute fallback of
        /// ToCdpFrequency.
        /// </summary>
        public static string ToCdpVerboseString(this CdpMaxFrequency cdpMaxFrequency)
        {
            switch (cdpMaxFrequency)
            {
                case CdpMaxFrequency.EveryFiveMinutes:
                    return "Backup Every Five Minutes";
                case CdpMaxFrequency.EveryFifteenMinutes:
                    return "Backup Every Fifteen Minutes";
                case CdpMaxFrequency.EveryThirtyMinutes:
                    return "Backup Every Thirty Minutes";
                case CdpMaxFrequency.EveryHour:
                    return "Backup Every Hour";
                case CdpMaxFrequency.EveryFourHours:
                    return "Backup Every Four Hours";
                case CdpMaxFrequency.EveryEightHours:
                    return "Every Eight Hours";
                case CdpMaxFrequency.EveryTwelveHours:
                    return "Every Twelve Hours";
                default:
                    return "Backup Every Fifteen Minutes";
            }
        }

        /// <summary>
        /// OnceADay gives 24 × 60 = 1440. Never has no case and falls to the 60-minute default, so
        /// use ToTimeSpanMilestoneFreqency when Never must mean no milestones.
        /// </summary>
        public static int ToMilestoneFreqencyInMinutes(this CdpAppConsistency cdpAppConsistency)
        {
            switch (cdpAppConsistency)
            {
                case CdpAppConsistency.OnceEveryFifteenMinutes:
                    return 15;
                case CdpAppConsistency.OnceAnHour:
                    return 60;
                case CdpAppConsistency.OnceEveryFourHours:
                    return 240;
                case CdpAppConsistency.OnceADay:
                    return 1440;
                default:
                    return 60;
            }
        }

        /// <summary>
        /// Never becomes TimeSpan.MaxValue and is checked first, so it does not pick up the
        /// 60-minute default. OnceADay gives 1440 minutes, which is one day.
        /// </summary>
        public static TimeSpan ToTimeSpanMilestoneFreqency(this CdpAppConsistency cdpAppConsistency)
        {
            return cdpAppConsistency == CdpAppConsistency.Never
                ? TimeSpan.MaxValue
                : TimeSpan.FromMinutes(cdpAppConsistency.ToMilestoneFreqencyInMinutes());
        }

    }
}
