/*
 * Flags marking a CDP backup as milestone, interim, or both.
 */
using System;

namespace Lannoto.Providers.Deduplication.Providers.Retention
{
	[Flags]
	enum CdpBackupType
	{
		Milestone = 0x01,
		Interim = 0x02
	}
}
