using System.Text;

namespace Lannoto.Contracts.Data.Replication.Statistics
{
  /// <summary>
  /// The statistics below write each figure as one formatted line.
  /// </summary>
  internal static class StringBuilderExtensions
  {
    public static StringBuilder AppendLine(this StringBuilder builder, string format, object arg0)
    {
      return builder.AppendFormat(format, arg0).AppendLine();
    }
  }
}
