/*
 * Defines the AuditEntry table: its name and one FieldProperty per column, giving each column's
 * name and data type, plus the primary-key flag for AuditId. AuditEntryProvider passes these
 * fields on to create the table and build queries, and Map uses their names as the keys for rows
 * and values.
 */
namespace Lannoto.Providers.History.Audit.Helpers {

  #region Using Directives

  using Lannoto.Contracts.Data.Database;

  using System.Collections.Generic;

  #endregion

  public class Schema {
    public static class AuditEntry {
      /// <summary>
      /// Static field initialisers run in textual order, so TableName is already set when RowId and
      /// AuditId build their FullName, which gives "AuditEntry.RowId" and "AuditEntry.AuditId".
      /// </summary>
      public static string TableName = "AuditEntry";

      public static FieldProperty RowId = new FieldProperty {
        Name = "RowId",
        FullName = string.Format("{0}.{1}", TableName, "RowId"),
        FieldType = DataType.Integer
      };

      /// <summary>
      /// As the primary key, AuditId is also the column that Get filters on.
      /// </summary>
      public static FieldProperty AuditId = new FieldProperty {
        Name = "AuditId",
        FullName = string.Format("{0}.{1}", TableName, "AuditId"),
        FieldType = DataType.Text,
        PrimaryKey = true
      };

      /// <summary>
      /// AuditTime is declared as Text, not a date type, so its stored form depends on how the
      /// database layer writes a DateTime.
      /// </summary>
      public static FieldProperty AuditTime = new FieldProperty {
        Name = "AuditTime",
        FieldType = DataType.Text
      };

      public static FieldProperty User = new FieldProperty {
        Name = "User",
        FieldType = DataType.Text
      };

      public static FieldProperty SessionType = new FieldProperty {
        Name = "SessionType",
        FieldType = DataType.Integer
      };

      public static FieldProperty MethodName = new FieldProperty {
        Name = "MethodName",
        FieldType = DataType.Text
      };

      public static FieldProperty Parameters = new FieldProperty {
        Name = "Parameters",
        FieldType = DataType.Text
      };

      public static FieldProperty Result = new FieldProperty {
        Name = "Result",
        FieldType = DataType.Integer
      };

      public static FieldProperty IpAddress = new FieldProperty {
        Name = "IpAddress",
        FieldType = DataType.Text
      };

      public static FieldProperty MachineName = new FieldProperty {
        Name = "MachineName",
        FieldType = DataType.Text
      };

      /// <summary>
      /// Lists all ten columns, RowId included; the other nine follow in the same order as the
      /// table-creation list in AuditEntryProvider.
      /// </summary>
      public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> {
        RowId,
        AuditId,
        AuditTime,
        User,
        SessionType,
        MethodName,
        Parameters,
        Result,
        IpAddress,
        MachineName
      };
    }
  }
}
