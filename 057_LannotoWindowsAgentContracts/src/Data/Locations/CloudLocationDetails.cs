/*
 * Base for cloud locations: fixes the location type at construction and leaves naming and mapping
 * to a store backup location to subclasses.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Locations
{
	using Lannoto.Common.Tracing.Formatters;
	using Lannoto.Store.Contracts.Locations;

	public abstract class CloudLocationDetails : IRenderableAsProperties
	{
		public CloudLocationType CloudLocationType { get; private set; }

		protected CloudLocationDetails(CloudLocationType locationType)
		{
			this.CloudLocationType = locationType;
		}

		public abstract string GetLocationName();

		public abstract BackupLocation MapToSblLocation();

		/// <summary>
		/// Subclasses call this first, so the type entry comes before their own keys.
		/// </summary>
		public virtual void RenderTo(System.Collections.Generic.IDictionary<string, object> props)
		{
			props.Add(nameof(this.CloudLocationType), this.CloudLocationType);
		}
	}
}
