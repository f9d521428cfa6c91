/*
 * Translates a job TriggerType into the CDP backup trigger enum: Cdp stays Cdp, Schedule and
 * Manual both become Manual, and Msp becomes Scheduled.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Mappers.Job
{
	public static class TriggerTypeMapper
	{
		public static CdpBackupTriggerType ToCdpBackupTriggerType(this TriggerType triggerType)
		{
			switch (triggerType)
			{
				case TriggerType.Cdp:
					return CdpBackupTriggerType.Cdp;
				case TriggerType.Schedule:
				case TriggerType.Manual:
					return CdpBackupTriggerType.Manual;
				case TriggerType.Msp:
					return CdpBackupTriggerType.Scheduled;
				default:
					// Any other value throws NotSupportedException instead of falling back to a
					// default.
					throw new NotSupportedException($"Trigger type {triggerType} is not supported");
			}
		}
	}
}
