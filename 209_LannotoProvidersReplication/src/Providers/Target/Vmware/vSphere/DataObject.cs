/*
 * Abstract base for vSphere data objects bound to a session.
 */
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere {
	public abstract class DataObject : vSphereObject {
		protected DataObject(VmwareSession session) : base(session) { }

	}
}
