/*
 * Reports compression statistics in two sets, total data and changed data, each with original
 * size, compressed size and savings as strings and a ratio as a double. It also carries a delta
 * size string and a VmCompression int.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Runtime.Serialization;

  [DataContract]
  public class CompressionStatsBrief
  {
    [DataMember]
    public int VmCompression { get; set; }

    [DataMember]
    public string TotalOriginalSize { get; set; }

    [DataMember]
    public string TotalCompressedSize { get; set; }

    [DataMember]
    public double TotalCompressionRatio { get; set; }

    [DataMember]
    public string TotalSavings { get; set; }

    [DataMember]
    public string ChangedOriginalSize { get; set; }

    [DataMember]
    public string ChangedCompressedSize { get; set; }

    [DataMember]
    public double ChangedCompressionRatio { get; set; }

    [DataMember]
    public string ChangedSavings { get; set; }

    [DataMember]
    public string DeltaSize { get; set; }
  }
}
