/*
 * Describes two database tables as static column descriptors, one nested class per table. Each
 * column is a FieldProperty holding the bare column Name, a FullName prefixed with the table name,
 * a DataType and, on some columns, NotNull. Each class ends with a Fields list that gathers its
 * descriptors, so code can walk every column of a table. The classes keep no state beyond these
 * static values. Because static initializers run in textual order, the order of declarations
 * inside each class matters.
 */
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.History.StorageBilling.Helpers
{
   /// <summary>
   /// Fields in the DB.
   /// </summary>
   public class Schema
   {
      /// <summary>
      /// Column descriptors for the BackupFolderSize table. FullName takes the form
      /// "BackupFolderSize.RecordDate", while Name keeps only "RecordDate".
      /// </summary>
      public static class BackupFolderSize
      {
         /// <summary>
         /// TableName must stay above every FieldProperty, because their FullName interpolation
         /// reads it as the class initializes. If it were moved below them, it would still be null
         /// at that point, and FullName would come out as ".RecordDate".
         /// </summary>
         public static string TableName = "BackupFolderSize";
         /// <summary>
         /// Six columns of this table set NotNull: RecordDate, BackupLocationDbId,
         /// LastUpdatedTicks, BackupLocationType, IsDriveRotation and IsPrimaryLocation. The other
         /// eight leave it unset.
         /// </summary>
         public static FieldProperty RecordDate = new FieldProperty
         {
            Name = "RecordDate",
            FullName = $"{TableName}.RecordDate",
            FieldType = DataType.Date,
            NotNull = true
         };
         public static FieldProperty BackupLocationDbId = new FieldProperty
         {
            Name = "BackupLocationDbId",
            FullName = $"{TableName}.BackupLocationDbId",
            FieldType = DataType.Date,
            NotNull = true
         };
         /// <summary>
         /// This descriptor, the other two size columns, FreeSpace and DiskSize do not set NotNull,
         /// so each keeps FieldProperty's default for it.
         /// </summary>
         public static FieldProperty BackupFolderSizeLatest = new FieldProperty
         {
            Name = "BackupFolderSizeLatest",
            FullName = $"{TableName}.BackupFolderSizeLatest",
            FieldType = DataType.Integer,
         };
         public static FieldProperty BackupFolderSizeOldVersions = new FieldProperty
         {
            Name = "BackupFolderSizeOldVersions",
            FullName = $"{TableName}.BackupFolderSizeOldVersions",
            FieldType = DataType.Integer,
         };
         public static FieldProperty BackupFolderSizeObsolete = new FieldProperty
         {
            Name = "BackupFolderSizeObsolete",
            FullName = $"{TableName}.BackupFolderSizeObsolete",
            FieldType = DataType.Integer,
         };
         public static FieldProperty FreeSpace = new FieldProperty
         {
            Name = "FreeSpace",
            FullName = $"{TableName}.FreeSpace",
            FieldType = DataType.Integer,
         };
         public static FieldProperty DiskSize = new FieldProperty
         {
            Name = "DiskSize",
            FullName = $"{TableName}.DiskSize",
            FieldType = DataType.Integer,
         };
         /// <summary>
         /// Here BackupLocationPoolId leaves NotNull unset, whereas the column of the same name in
         /// ProtectedVmDataSize sets it.
         /// </summary>
         public static FieldProperty BackupLocationPoolId = new FieldProperty
         {
            Name = "BackupLocationPoolId",
            FullName = $"{TableName}.BackupLocationPoolId",
            FieldType = DataType.Date,
         };
         public static FieldProperty LocationPath = new FieldProperty
         {
            Name = "LocationPath",
            FullName = $"{TableName}.LocationPath",
            FieldType = DataType.Date,
         };
         public static FieldProperty UserAccountId = new FieldProperty
         {
            Name = "UserAccountId",
            FullName = $"{TableName}.UserAccountId",
            FieldType = DataType.Date,
         };
         public static FieldProperty LastUpdatedTicks = new FieldProperty
         {
            Name = "LastUpdatedTicks",
            FullName = $"{TableName}.LastUpdatedTicks",
            FieldType = DataType.Integer,
            NotNull = true
         };
         public static FieldProperty BackupLocationType = new FieldProperty
         {
            Name = "BackupLocationType",
            FullName = $"{TableName}.BackupLocationType",
            FieldType = DataType.Integer,
            NotNull = true
         };
         public static FieldProperty IsDriveRotation = new FieldProperty
         {
            Name = "IsDriveRotation",
            FullName = $"{TableName}.IsDriveRotation",
            FieldType = DataType.Integer,
            NotNull = true
         };
         public static FieldProperty IsPrimaryLocation = new FieldProperty
         {
            Name = "IsPrimaryLocation",
            FullName = $"{TableName}.IsPrimaryLocation",
            FieldType = DataType.Integer,
            NotNull = true
         };

         /// <summary>
         /// Fields must be declared after every descriptor it lists. A descriptor whose initializer
         /// had not yet run would be added as null. The list holds all 14 descriptors, but not in
         /// declaration order: LocationPath comes last. A new column left out of this list is
         /// missed by any code that walks Fields.
         /// </summary>
         public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> { RecordDate, BackupLocationDbId, BackupFolderSizeLatest, BackupFolderSizeOldVersions, BackupFolderSizeObsolete, FreeSpace, DiskSize, BackupLocationPoolId, UserAccountId, LastUpdatedTicks, BackupLocationType, IsDriveRotation, IsPrimaryLocation, LocationPath };
      }

      /// <summary>
      /// Column descriptors for the ProtectedVmDataSize table, following the same pattern. Members
      /// that share a name with BackupFolderSize, such as RecordDate or LocationPath, are separate
      /// objects whose FullName carries this table's prefix.
      /// </summary>
      public static class ProtectedVmDataSize
      {
         public static string TableName = "ProtectedVmDataSize";
         /// <summary>
         /// SQLite's implicit row id column; the table declares no column of its own for it.
         /// </summary>
         public static string rowid = "rowid";
         /// <summary>
         /// Eight columns of this table set NotNull: RecordDate, OperationType, ClusterId,
         /// VirtualMachineSystemId, BackupLocationId, BackupLocationPoolId, BackupLocationType and
         /// LastUpdatedTicks. ProtectedDataSize, DedupEnabled, LocationPath and IsConfigured leave
         /// it unset.
         /// </summary>
         public static FieldProperty RecordDate = new FieldProperty
         {
            Name = "RecordDate",
            FullName = $"{TableName}.RecordDate",
            FieldType = DataType.Date,
            NotNull = true
         };
         public static FieldProperty OperationType = new FieldProperty
         {
            Name = "OperationType",
            FullName = $"{TableName}.OperationType",
            FieldType = DataType.Integer,
            NotNull = true
         };
         public static FieldProperty ClusterId = new FieldProperty
         {
            Name = "ClusterId",
            FullName = $"{TableName}.ClusterId",
            FieldType = DataType.Date,
            NotNull = true
         };
         public static FieldProperty VirtualMachineSystemId = new FieldProperty
         {
            Name = "VirtualMachineSystemId",
            FullName = $"{TableName}.VirtualMachineSystemId",
            FieldType = DataType.Date,
            NotNull = true
         };
         /// <summary>
         /// ProtectedDataSize and DedupEnabled are among the four columns here that can go without
         /// NotNull.
         /// </summary>
         public static FieldProperty ProtectedDataSize = new FieldProperty
         {
            Name = "ProtectedDataSize",
            FullName = $"{TableName}.ProtectedDataSize",
            FieldType = DataType.Integer
         };
         public static FieldProperty DedupEnabled = new FieldProperty
         {
            Name = "DedupEnabled",
            FullName = $"{TableName}.DedupEnabled",
            FieldType = DataType.Integer
         };
         public static FieldProperty BackupLocationId = new FieldProperty
         {
            Name = "BackupLocationId",
            FullName = $"{TableName}.BackupLocationId",
            FieldType = DataType.Date,
            NotNull = true
         };
         public static FieldProperty BackupLocationPoolId = new FieldProperty
         {
            Name = "BackupLocationPoolId",
            FullName = $"{TableName}.BackupLocationPoolId",
            FieldType = DataType.Date,
            NotNull = true
         };
         public static FieldProperty BackupLocationType = new FieldProperty
         {
            Name = "BackupLocationType",
            FullName = $"{TableName}.BackupLocationType",
            FieldType = DataType.Integer,
            NotNull = true
         };
         public static FieldProperty LocationPath = new FieldProperty
         {
            Name = "LocationPath",
            FullName = $"{TableName}.LocationPath",
            FieldType = DataType.Date,
         };
         /// <summary>
         /// IsConfigured is declared after LocationPath, but in Fields it comes before
         /// LastUpdatedTicks, BackupLocationType and LocationPath.
         /// </summary>
         public static FieldProperty IsConfigured = new FieldProperty
         {
            Name = "IsConfigured",
            FullName = $"{TableName}.IsConfigured",
            FieldType = DataType.Integer
         };
         /// <summary>
         /// LastUpdatedTicks is one of the two NotNull Integer columns declared here, alongside
         /// BackupLocationType.
         /// </summary>
         public static FieldProperty LastUpdatedTicks = new FieldProperty
         {
            Name = "LastUpdatedTicks",
            FullName = $"{TableName}.LastUpdatedTicks",
            FieldType = DataType.Integer,
            NotNull = true
         };
         /// <summary>
         /// Holds all 12 descriptors of this table. It must follow them for the same
         /// initialization-order reason as in BackupFolderSize. The order differs from the
         /// declarations: BackupLocationType and LocationPath are moved to the end.
         /// </summary>
         public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> { RecordDate, OperationType, ClusterId, VirtualMachineSystemId, ProtectedDataSize, DedupEnabled, BackupLocationId, BackupLocationPoolId, IsConfigured, LastUpdatedTicks, BackupLocationType, LocationPath };
      }
   }
}
