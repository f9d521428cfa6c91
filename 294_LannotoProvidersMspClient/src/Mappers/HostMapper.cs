/*
 * Converts host types in both directions between the WelleRix common enum and the shared config
 * enum, matching three known kinds and sending any other value to UNDEFINED.
 */
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;


namespace Lannoto.Providers.MspClient.Mappers
{
	using Common = WelleRix.Contracts.Dto.Enums.Common;

	public static class HostMapper
	{
		public static HostType MapHostType(Common.HostType hostType)
		{
			switch (hostType)
			{
				case Common.HostType.ESXI:
					return HostType.ESXI;

				case Common.HostType.VCENTER:
					return HostType.VCENTER;

				// The two enums name this kind differently: HV on the WelleRix side is HYPERVISOR
				// here.
				case Common.HostType.HV:
					return HostType.HYPERVISOR;

				// Any unlisted value lands here, so a round trip keeps only ESXI, VCENTER and the
				// hypervisor kind.
				default:
					return HostType.UNDEFINED;
			}
		}

		public static Common.HostType MapHostType(HostType hostType)
		{
			switch (hostType)
			{
				case HostType.ESXI:
					return Common.HostType.ESXI;

				case HostType.VCENTER:
					return Common.HostType.VCENTER;

				case HostType.HYPERVISOR:
					return Common.HostType.HV;

				default:
					return Common.HostType.UNDEFINED;
			}
		}
	}
}
