/*
 * Converts between AuditEntry objects and the column values of the AuditEntry table.
 * AuditEntryValues builds the name-to-value dictionary that Insert gives to the query builder.
 * AuditEntry rebuilds an object from a result row that Get reads, using the column names defined
 * in Schema.
 */
namespace Lannoto.Providers.History.Audit.Helpers {

  #region Using Directives

  using Lannoto.Contracts.Data.Audit;
  using Lannoto.Contracts.Interfaces.Database;

  using System;
  using System.Collections.Generic;
  using System.Data;

  #endregion

  public class Map {
    /// <summary>
    /// Result and SessionType are stored as their int values to match the Integer columns in
    /// Schema, and RowId is not written. AuditTime is passed as the DateTime itself, so the query
    /// builder decides how it is converted.
    /// </summary>
    public static Dictionary<string, object> AuditEntryValues(AuditEntry auditEntry) {
      return new Dictionary<string, object> {
        {Schema.AuditEntry.AuditId.Name, auditEntry.AuditId},
        {Schema.AuditEntry.AuditTime.Name, auditEntry.AuditTime},
        {Schema.AuditEntry.IpAddress.Name, auditEntry.IpAddress},
        {Schema.AuditEntry.MachineName.Name, auditEntry.MachineName},
        {Schema.AuditEntry.MethodName.Name, auditEntry.MethodName},
        {Schema.AuditEntry.Parameters.Name, auditEntry.Parameters},
        {Schema.AuditEntry.Result.Name, (int)auditEntry.Result},
        {Schema.AuditEntry.SessionType.Name, (int)auditEntry.SessionType},
        {Schema.AuditEntry.User.Name, auditEntry.User}
      };
    }
    
    /// <summary>
    /// Each value is parsed through the database's ParseDataRowMember, with an extra true argument
    /// for the two enum columns. ToLocalTime treats a parsed DateTime whose Kind is Utc or
    /// Unspecified as UTC and converts it to local time; a value whose Kind is Local comes back
    /// unchanged.
    /// </summary>
    public static AuditEntry AuditEntry(DataRow row, IDatabase database) {
      return new AuditEntry {
        AuditId = database.ParseDataRowMember<string>(row, Schema.AuditEntry.AuditId.Name),
        AuditTime = database.ParseDataRowMember<DateTime>(row, Schema.AuditEntry.AuditTime.Name).ToLocalTime(),
        IpAddress = database.ParseDataRowMember<string>(row, Schema.AuditEntry.IpAddress.Name),
        MachineName = database.ParseDataRowMember<string>(row, Schema.AuditEntry.MachineName.Name),
        MethodName = database.ParseDataRowMember<string>(row, Schema.AuditEntry.MethodName.Name),
        Parameters = database.ParseDataRowMember<string>(row, Schema.AuditEntry.Parameters.Name),
        Result = database.ParseDataRowMember<AuditResult>(row, Schema.AuditEntry.Result.Name, true),
        SessionType = database.ParseDataRowMember<AuditSessionType>(row, Schema.AuditEntry.SessionType.Name, true),
        User = database.ParseDataRowMember<string>(row, Schema.AuditEntry.User.Name)
      };
    }
  }
}
