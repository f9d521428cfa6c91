/*
 * Holds an already-known message, URL, solution and flags as settable data; ErrorInfo.Resolve
 * returns it as-is instead of reading resources, and ShallowClone copies it memberwise.
 */
using System.Runtime.Serialization;

namespace Lannoto.Common.Error
{
	[DataContract]
	public class FixedErrorInfo : IResolvedErrorInfo
	{
		[DataMember]
		public string Message { get; set; }
		[DataMember]
		public string Url { get; set; }
		[DataMember]
		public string Solution { get; set; }
		[DataMember]
		public bool Show { get; set; }
		[DataMember]
		public bool TechSupportEnabled { get; set; }

		public FixedErrorInfo ShallowClone()
		{
			return (FixedErrorInfo)MemberwiseClone();
		}
	}
}
