/*
 * Per-session state for a chunked download. ZipStream has no DataMember attribute, so data
 * contract serialization leaves out the open stream.
 */
using System;
using System.Runtime.Serialization;
using System.IO;

namespace Lannoto.Providers.Config.Backup.Transmitter.Data
{
	[DataContract]
	class ConfigBackupFileTransitDetails
	{
		public Stream ZipStream;
		[DataMember]
		public string FileName;
		[DataMember]
		public string FilePath;
		[DataMember]
		public DateTime LastActivity;
	}
}
