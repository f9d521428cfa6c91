using System;
using System.Reactive.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>Represents the ServiceInstance object.</summary>
	public class ServiceInstance : ManagedObject
	{
		/// <summary>ServiceInstance.capability</summary>
		/// <remarks>
		/// <para>Defines the capabilities supported by the server. </para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public Capability capability { get { Capability val = GetProperty<Capability>("capability"); if (val == null) throw new Exception("could not retrieve capability"); return val; } }

		/// <summary>ServiceInstance.content</summary>
		/// <remarks>
		/// <para>Defines the managed entities used to access other services on the
		/// server.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public ServiceContent content { get { ServiceContent val = GetProperty<ServiceContent>("content"); if (val == null) throw new Exception("could not retrieve service content"); return val; } }

		/// <summary>ServiceInstance.serverClock</summary>
		/// <remarks>
		/// <para>System clock (UTC/GMT) at the server.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public DateTime serverClock { get { DateTime val = GetProperty<DateTime>("serverClock"); if (val == default(DateTime)) throw new Exception("could not retrieve serverClock"); return val; } }

		/// <summary>ServiceInstance.CurrentTime</summary>
		/// <remarks>
		/// <para>Dynamically fetches server clock.  Useful for performing comparisons between
		/// client and server timestamps determine clock offsets.</para>
		/// <para>this method may throw faults defined for <see cref="VimPortType.CurrentTime">VimPortType::CurrentTime </see></para>
		/// </remarks>
		public DateTime CurrentTime() { return session.Invoke(x => x.CurrentTime(mor)); }

		/// <summary>ServiceInstance.RetrieveServiceContent</summary>
		/// <remarks>
		/// <para>Get remote service content. This can be used to initialize a session with the
		/// Service Instance. Prior to any session establishment, content attribute can be used
		/// to fetch service content only.</para>
		/// <para>this method may throw faults defined for <see cref="VimPortType.RetrieveServiceContent">VimPortType::RetrieveServiceContent </see></para>
		/// </remarks>
		public ServiceContent RetrieveServiceContent() { return session.Invoke(x => x.RetrieveServiceContent(mor)); }

		/// <summary>Construct a ServiceInstance (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		public ServiceInstance(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// Only references of type ServiceInstance are accepted. This is the root object from
			// which the session content is read.
			switch (mor.type)
			{
				case "ServiceInstance":
					/* ok */
					break;
				// A mismatched reference type fails immediately here rather than at the first
				// server call.
				default:
					throw new InvalidCastException("ServiceInstance");
			}
		}
	}
}
