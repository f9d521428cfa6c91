/*
 * Pairs an entity with a retention period in days for sending to the offsite server, and renders
 * both to trace properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;

namespace Lannoto.Obs.SharedContracts
{
	[DataContract]
	public class EntityRetentionPolicy : IRenderableAsProperties
	{
		[DataMember]
		public string EntityDbId { get; set; }

		[DataMember]
		public EntityIdentifier Entity { get; set; }

		[DataMember]
		public int RetentionDays { get; set; }

		/// <summary>
		/// Uses the indexer, so existing keys are overwritten instead of throwing.
		/// </summary>
		public void RenderTo(IDictionary<string, object> props)
		{
			props["EntityDbId"] = EntityDbId;
			props["Entity"] = Entity;
			props["RetentionDays"] = RetentionDays;
		}
	}
}
