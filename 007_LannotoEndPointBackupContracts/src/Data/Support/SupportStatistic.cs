/*
 * Describes one support statistic feature: its ID, value, text and image URL with alt text, all
 * serialised as data members.
 */
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.Support
{
	[DataContract]
	public class SupportStatistic
	{
		[DataMember]
		public int Id { get; set; }

		[DataMember]
		public string FeatureValue { get; set; }

		[DataMember]
		public string FeatureText { get; set; }

		[DataMember]
		public string FeatureImgUrl { get; set; }

		[DataMember]
		public string FeatureImgAlt { get; set; }
	}

}
