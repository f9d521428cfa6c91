/*
 * Extension methods on DbDataReader that read one column by ordinal as a nullable value. Each one
 * checks IsDBNull first and returns null for a database null. Otherwise it calls the matching
 * typed getter, so the typed getters are never called on a null column.
 */
using System.Data.Common;

namespace Lannoto.Common.ThinDB
{
   public static class Extensions
   {
      public static bool? GetNullableBoolean(this DbDataReader reader, int ordinal)
      {
         // The cast to bool? gives both branches of the conditional a common type with null, which
         // lets the non-null branch be returned as a nullable.
         return reader.IsDBNull(ordinal) ? null : (bool?) reader.GetBoolean(ordinal);
      }

      public static byte? GetNullableByte(this DbDataReader reader, int ordinal)
      {
         return reader.IsDBNull(ordinal) ? null : (byte?) reader.GetByte(ordinal);
      }

      public static char? GetNullableChar(this DbDataReader reader, int ordinal)
      {
         return reader.IsDBNull(ordinal) ? null : (char?) reader.GetChar(ordinal);
      }

      public static System.DateTime? GetNullableDateTime(this DbDataReader reader, int ordinal)
      {
         // The value comes straight from the provider's GetDateTime with no conversion added here.
         return reader.IsDBNull(ordinal) ? null : (System.DateTime?) reader.GetDateTime(ordinal);
      }

      public static decimal? GetNullableDecimal(this DbDataReader reader, int ordinal)
      {
         return reader.IsDBNull(ordinal) ? null : (decimal?) reader.GetDecimal(ordinal);
      }

      public static double? GetNullableDouble(this DbDataReader reader, int ordinal)
      {
         return reader.IsDBNull(ordinal) ? null : (double?) reader.GetDouble(ordinal);
      }

      public static float? GetNullableFloat(this DbDataReader reader, int ordinal)
      {
         return reader.IsDBNull(ordinal) ? null : (float?) reader.GetFloat(ordinal);
      }

      public static System.Guid? GetNullableGuid(this DbDataReader reader, int ordinal)
      {
         // The same null-then-getter pattern applies, so a null column returns null rather than
         // Guid.Empty.
         return reader.IsDBNull(ordinal) ? null : (System.Guid?) reader.GetGuid(ordinal);
      }

      public static short? GetNullableInt16(this DbDataReader reader, int ordinal)
      {
         return reader.IsDBNull(ordinal) ? null : (short?) reader.GetInt16(ordinal);
      }

      public static int? GetNullableInt32(this DbDataReader reader, int ordinal)
      {
         return reader.IsDBNull(ordinal) ? null : (int?) reader.GetInt32(ordinal);
      }

      public static long? GetNullableInt64(this DbDataReader reader, int ordinal)
      {
         return reader.IsDBNull(ordinal) ? null : (long?) reader.GetInt64(ordinal);
      }

      /// <summary>
      /// String is already a reference type, so no cast is needed and a database null maps directly
      /// to a null string.
      /// </summary>
      public static string GetNullableString(this DbDataReader reader, int ordinal)
      {
         return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
      }
   }
}
