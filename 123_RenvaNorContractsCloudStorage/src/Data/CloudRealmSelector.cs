/*
 * Describes a realm's selection and storage settings: dedup service, compression, encryption, key
 * check value and partition, plus a free-form selector string. The copy constructor copies all six
 * members. ToString returns only the stored selector string, while ToStringFromParameters builds a
 * pipe-joined string from the other five members, so the two results can differ.
 */
using System.Runtime.Serialization;

namespace RenvaNor.Contracts.CloudStorage.Data
{
	[DataContract]
	public class CloudRealmSelector
	{
		[DataMember]
		public string RealmSelectorString;
		[DataMember]
		public string DedupServiceId { get; set; }
		[DataMember]
		public CloudEnums.CompressionAlgorithm Compression { get; set; }
		[DataMember]
		public CloudEnums.EncryptionAlgorithm EncryptionAlgo { get; set; }
		[DataMember]
		public long KeyCheckValue { get; set; }
		[DataMember]
		public string EncodedPartition { get; set; }

		public CloudRealmSelector()
		{

		}

		public CloudRealmSelector(CloudRealmSelector realmSelector)
		{
			this.DedupServiceId = realmSelector.DedupServiceId;
			this.Compression = realmSelector.Compression;
			this.EncryptionAlgo = realmSelector.EncryptionAlgo;
			this.KeyCheckValue = realmSelector.KeyCheckValue;
			this.EncodedPartition = realmSelector.EncodedPartition;
			this.RealmSelectorString = realmSelector.RealmSelectorString;
		}

		/// <summary>
		/// Returns RealmSelectorString
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return RealmSelectorString;
		}

		/// <summary>
		/// Returns a string representation from the arguments
		/// </summary>
		/// <returns></returns>
		public string ToStringFromParameters()
		{
			// Enums print by name, so service "a", LZ4, Aes256, key check 5 and partition "p" give
			// "a|LZ4|Aes256|5|p".
			return $"{DedupServiceId}|{Compression}|{EncryptionAlgo}|{KeyCheckValue}|{EncodedPartition}";
		}
	}
}
