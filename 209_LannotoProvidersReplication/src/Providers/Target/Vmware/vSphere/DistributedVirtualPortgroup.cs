/*
 * Adds portgroup properties (key, config, port keys) on top of Network and requires a session API
 * version of at least 4.0.
 */
using System;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	public class DistributedVirtualPortgroup : Network
	{
		public string key
		{
			get
			{
				var key = GetProperty<string>("key");
				if (key == null)
					throw new Exception("could not get key");

				return key;
			}
		}

		public DVPortgroupConfigInfo config
		{
			get
			{
				var config = GetProperty<DVPortgroupConfigInfo>("config");
				if (config == null)
					throw new Exception("could not get config");

				return config;
			}
		}

		public string[] portKeys => GetProperty<string[]>("portKeys");

		public DistributedVirtualPortgroup(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// The version check runs before the type check, so an older session fails with
			// NotSupportedException even for a correct reference. By then the base Network
			// constructor has already screened the type string.
			if (!session.CheckVersion("4.0"))
				throw new NotSupportedException($"DistributedVirtualPortgroup is only supported for version >= 4.0. Session has version {session.apiMajor}.{session.apiMinor}");

			if (mor.type != "DistributedVirtualPortgroup")
				throw new InvalidCastException("DistributedVirtualPortgroup");
		}
	}
}
