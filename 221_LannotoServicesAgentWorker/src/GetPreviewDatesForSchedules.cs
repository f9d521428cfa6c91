/*
 * Pairs backup schedule briefs with a list of virtual machine briefs named vmFilter; it holds data
 * only.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker
{
    public class GetPreviewDatesForSchedules
    {
        public List<BackupScheduleItemBrief> backupScheduleItemBriefs { get; set; }
        public List<SummaryVirtualMachineBrief> vmFilter { get; set; }
    }
}
