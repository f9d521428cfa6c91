/*
 * Abstract base for vSphere fault types bound to a session.
 */
namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere {
	public abstract class vSphereFault : vSphereObject {
		protected vSphereFault(VmwareSession session) : base(session) { }
	}
}
