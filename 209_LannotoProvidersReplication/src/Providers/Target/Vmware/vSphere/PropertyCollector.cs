using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>Represents the PropertyCollector object.</summary>
	public class PropertyCollector : ManagedObject
	{
		/// <summary>PropertyCollector.filter</summary>
		/// <remarks>
		/// <para>History of all collectors in use.</para>
		/// <para>Required privilege: System.View</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public PropertyFilter[] filter { get { ManagedObjectReference[] val = GetProperty<ManagedObjectReference[]>("filter"); if (val == null) return null; return val.Select(x => Construct<PropertyFilter>(x, session)).ToArray(); } }

		/// <summary>PropertyCollector.RetrievePropertiesEx</summary>
		/// <remarks>
		/// <para>Used to retrieve the contents of properties using a
		/// <see cref="RetrieveOptions">RetrieveOptions</see> data object to control the amount of data returned in
		/// each page of data. Invoking this method is equivalent to calling
		/// <see cref="PropertyCollector.RetrieveProperties">RetrieveProperties</see> and receiving the full set of
		/// results at once.</para>
		/// <para>The property version string is set with the latest server property
		/// version if the specified version is empty. Server will not check
		/// this value. If a pagination is involved, once retrieve is determined
		/// to be done, the version string in the end will be returned. This
		/// value can be used to call RetrievePropertiesEx or
		/// #WaitForUpdatesEx</para>
		/// <para>Required privilege: System.View</para>
		/// <para>This is available for all versions of VI API.</para>
		/// </remarks>
		public RetrieveResult RetrievePropertiesEx(PropertyFilterSpec[] specSet, RetrieveOptions options) { return session.Invoke(x => x.RetrievePropertiesEx(new RetrievePropertiesExRequest(mor, specSet, options)).returnval); }

		/// <summary>PropertyCollector.ContinueRetrievePropertiesEx</summary>
		/// <remarks>
		/// <para>Used to retrieve the rest of properties using a <see cref="RetrieveOptions">RetrieveOptions</see>
		/// data object to control the amount of data returned in each page of
		/// data.</para>
		/// <para>This method can only be called when the <see cref="RetrieveResult.token">RetrieveResult.token</see> property
		/// of the last call to <see cref="PropertyCollector.RetrievePropertiesEx">RetrievePropertiesEx</see> or 
		/// <see cref="PropertyCollector.ContinueRetrievePropertiesEx">ContinueRetrievePropertiesEx</see> was not null</para>
		/// <para>Required privilege: System.View</para>
		/// <para>This is available for all versions of VI API.</para>
		/// </remarks>
		public RetrieveResult ContinueRetrievePropertiesEx(String token) { return session.Invoke(x => x.ContinueRetrievePropertiesEx(mor, token)); }

		/// <summary>PropertyCollector.RetrieveProperties</summary>
		/// <remarks>
		/// <para>Used to retrieve the contents of properties using the property specifications and
		/// object specifications objects specified. The contents of the properties are returned in <see cref="ObjectContent">ObjectContent</see>
		/// data objects.</para>
		/// <para>Required privilege: System.View</para>
		/// <para>this method may throw faults defined for <see cref="VimPortType.RetrieveProperties">VimPortType::RetrieveProperties </see></para>
		/// </remarks>
		public ObjectContent[] RetrieveProperties(PropertyFilterSpec[] specSet) { return session.Invoke(x => x.RetrieveProperties(new RetrievePropertiesRequest(mor, specSet)).returnval); }

		/// <summary>Construct a PropertyCollector (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		public PropertyCollector(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// The property collector wrapper accepts only references whose type is exactly
			// PropertyCollector.
			switch (mor.type)
			{
				case "PropertyCollector":
					/* ok */
					break;
				// Any other type throws at construction, so a wrapper can never hold a reference
				// that the collector calls would reject on the server.
				default:
					throw new InvalidCastException("PropertyCollector");
			}
		}
	}
}
