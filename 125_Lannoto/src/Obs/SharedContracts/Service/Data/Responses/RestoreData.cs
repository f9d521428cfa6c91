/*
 * Holds a backup history and the list of files to restore, and renders both to trace properties
 * with the indexer. It is marked both as a data contract and [Serializable].
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	[Serializable]
	public class RestoreData : IRenderableAsProperties
	{
		#region Properties

		[DataMember]
		public BackupHistory BackupHistory { get; set; }

		[DataMember]
		public List<BackupFile> RestoreFileList { get; set; }

		#endregion Properties

		public void RenderTo(IDictionary<string, object> props)
		{
			props["BackupHistory"] = BackupHistory;
			props["RestoreFileList"] = RestoreFileList;
		}
	}
}
