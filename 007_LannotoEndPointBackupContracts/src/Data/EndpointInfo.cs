/*
 * Describes one registered endpoint: identity, realm, policy, approval, licensing, disabled state
 * and timestamps. It can be built as a copy of another endpoint. For tracing, it writes a chosen
 * set of its properties into a dictionary through IRenderableAsProperties. It also decides from
 * DisabledState whether the endpoint counts as disabled.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.EndPointBackup.Contracts.Data
{
	public class EndpointInfo : IRenderableAsProperties
	{
		public EndpointInfo()
		{
		}

		/// <summary>
		/// Copies every property except GroupLabelName and LatestBackupTimestamp, which keep their
		/// defaults. A null argument throws NullReferenceException.
		/// </summary>
		public EndpointInfo(EndpointInfo endpointInfo)
		{
			Id = endpointInfo.Id;
			KCV = endpointInfo.KCV;
			Deleted = endpointInfo.Deleted;
			RealmId = endpointInfo.RealmId;
			EntityId = endpointInfo.EntityId;
			PolicyId = endpointInfo.PolicyId;
			PublicKey = endpointInfo.PublicKey;
			IsApproved = endpointInfo.IsApproved;
			MachineName = endpointInfo.MachineName;
			GroupLabelId = endpointInfo.GroupLabelId;
			PasswordHashData = endpointInfo.PasswordHashData;
			ReplacedEndpointId = endpointInfo.ReplacedEndpointId;
			RegenerateSasTokensTime = endpointInfo.RegenerateSasTokensTime;
			LastAccessPolicyExtended = endpointInfo.LastAccessPolicyExtended;
			IsLicensed = endpointInfo.IsLicensed;
			LatestDisconnectTime = endpointInfo.LatestDisconnectTime;
			DisabledState = endpointInfo.DisabledState;
		}

		public bool IsApproved { get; set; }
		public bool IsLicensed { get; set; }
		public EndpointDisabledState DisabledState { get; set; }
		public string Id { get; set; }
		public string EntityId { get; set; }
		public string PolicyId { get; set; }
		public string PublicKey { get; set; }
		public string MachineName { get; set; }
		public string GroupLabelId { get; set; }
		public string GroupLabelName { get; set; }
		public string PasswordHashData { get; set; }
		public long KCV { get; set; }
		public Guid RealmId { get; set; }
		public DateTime LatestBackupTimestamp { get; set; }
		public DateTime RegenerateSasTokensTime { get; set; }
		public DateTime LastAccessPolicyExtended { get; set; }
		public bool Deleted { get; set; }
		public DateTime LatestDisconnectTime { get; set; }
		public string ReplacedEndpointId { get; set; }

		/// <summary>
		/// Leaves out PublicKey, PasswordHashData, GroupLabelName and LatestBackupTimestamp. If
		/// props is a Dictionary that already holds one of these names, Add throws
		/// ArgumentException.
		/// </summary>
		public void RenderTo(IDictionary<string, object> props)
		{
			props.Add(nameof(Id), Id);
			props.Add(nameof(EntityId), EntityId);
			props.Add(nameof(KCV), KCV);
			props.Add(nameof(Deleted), Deleted);
			props.Add(nameof(RealmId), RealmId);
			props.Add(nameof(PolicyId), PolicyId);
			props.Add(nameof(IsApproved), IsApproved);	
			props.Add(nameof(IsLicensed), IsLicensed);
			props.Add(nameof(MachineName), MachineName);
			props.Add(nameof(GroupLabelId), GroupLabelId);
			props.Add(nameof(DisabledState), DisabledState);
			props.Add(nameof(ReplacedEndpointId), ReplacedEndpointId);
			props.Add(nameof(LatestDisconnectTime), LatestDisconnectTime);
			props.Add(nameof(RegenerateSasTokensTime), RegenerateSasTokensTime);
			props.Add(nameof(LastAccessPolicyExtended), LastAccessPolicyExtended);
		}

		/// <summary>
		/// Only Unknown and AccessPolicyNotCreated count as not disabled. Every other DisabledState
		/// value returns true, including any value added to the enum later.
		/// </summary>
		public bool IsEndpointDisabled()
		{
			if (DisabledState == EndpointDisabledState.Unknown ||
				DisabledState == EndpointDisabledState.AccessPolicyNotCreated)
			{
				return false;
			}
			return true;
		}
	}
}
