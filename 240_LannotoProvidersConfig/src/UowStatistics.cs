/*
 * Holds a MathNet RunningStatistics accumulator in Info. The long constructor seeds it with one
 * elapsed-millisecond sample, while the parameterless constructor leaves Info null.
 */
#region >> Using Directives

using MathNet.Numerics.Statistics;

#endregion << Using Directives >>

namespace Lannoto.Providers.Config
{
   public class UowStatistics
   {
      #region Constructors

      public UowStatistics()
      {
      }
      
      public UowStatistics(long biggestElapsedMilliseconds)
      {
         Info = new RunningStatistics();
         Info.Push(biggestElapsedMilliseconds);
      }

      #endregion Constructors

      #region Properties

      public RunningStatistics Info { get; set; }

      #endregion
   }
}
