using System;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>
	/// The SearchIndex managed object provides a set of methods to search for entities
	/// in vCenter Server inventory objects. Search operations on the inventory objects
	/// are faster than the equivalent property collector query.
	/// </summary>
	public class SearchIndex : ManagedObject
	{
		/// <summary>
		/// Returns null when nothing matches, including a reference with a missing type or value,
		/// so an empty result is not treated as a found entity.
		/// </summary>
		public ManagedEntity FindByUuid(Datacenter datacenter, string uuid, bool vmSearch, bool instanceUuid)
		{
			return session.Invoke(delegate (VimPortType x)
			{
				ManagedObjectReference mor = x.FindByUuid(this, datacenter, uuid, vmSearch, instanceUuid);
				// Checking type and value first keeps Construct from being given an incomplete
				// reference.
				return (mor != null) && (mor.type != null) && (mor.Value != null) ? Construct<ManagedEntity>(mor, session) : null;
			});
		}

		public SearchIndex(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			if (mor.type != "SearchIndex")
				throw new InvalidCastException("SearchIndex");
		}
	}
}
