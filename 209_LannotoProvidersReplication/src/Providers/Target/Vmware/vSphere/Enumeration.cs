/*
 * Abstract base for vSphere enumeration types bound to a session.
 */
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere {
	public abstract class Enumeration : vSphereObject {
		protected Enumeration(VmwareSession session) : base(session) { }
	}
}
