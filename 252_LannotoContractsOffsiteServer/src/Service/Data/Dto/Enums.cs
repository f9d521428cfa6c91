using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
  /// <summary>
  /// Values are sent over WCF; the number is part of the wire format, so keep existing values.
  /// </summary>
  [DataContract]
  public static class Enums
  {
    #region Enumerations

    [DataContract]
    public enum ConnectionType
    {
      [EnumMember]
      Local = 0, // AOS local machine
                 // no other file sharing
                 // restricted to the disk/file

      [EnumMember]
      Remote = 1, // Through TCP
                 // other file sharing
      // Appended for the offsite server library (264), which names them.
      [EnumMember] UserSupport = 2,
    }


    [DataContract]
    public enum CreateNewFolderResult
    {
      /// <summary>
      /// Unknown at 0 is what an unset value deserializes to.
      /// </summary>
      [EnumMember]
      Unknown = 0,

      [EnumMember]
      Error = 1,

      [EnumMember]
      CreatedSuccessfully = 2,

      [EnumMember]
      HostDoesNotExist = 3,

      [EnumMember]
      CannotConnectToHost = 4,

      [EnumMember]
      FolderAlreadyExists = 5,

      [EnumMember]
      InvalidFolderName = 6,

      // Refusals the console link (140) reports: a special or system-drive folder, a bad drive.
      [EnumMember]
      SpecialFolder = 7,
      [EnumMember]
      OsDrive = 8,
      [EnumMember]
      FailedInvalidDriveLetter = 9,
      FailedDirectoryExists = FolderAlreadyExists,
      // The offsite server library's (264) names.
      Success = CreatedSuccessfully,
      OperationSuccessful = CreatedSuccessfully,
      Failed = Error,
      FolderCreationFailure = Error,
      DirectoryExists = FolderAlreadyExists,
      ContainsIllegalCharacters = InvalidFolderName,
      InvalidPath = InvalidFolderName,
    }


    [DataContract]
    public enum DriveExplorerNodeType
    {
      [EnumMember]
      Unknown = 0,

      [EnumMember]
      Folder = 1,

      [EnumMember]
      File = 2
    }


    [DataContract]
    public enum ErrorSeverity
    {
      [EnumMember]
      Info = 0,


      [EnumMember]
      Warning = 1,
  

      [EnumMember]
      Error = 2
    }


    [DataContract]
    public enum LocationType
    {
      [EnumMember]
      Unknown = 0, // unknown

      [EnumMember]
      Local = 1, // local to the replication location

      [EnumMember]
      Network = 2, // network of the server replication location

      [EnumMember]
      Server = 3, // string path should be a converted UNC

      [EnumMember]
      DataStore = 6, // a data store

      // The names the console link (140) uses: the same kinds, and Azure storage.
      LocalDrive = Local,
      UncNetworkShare = Network,
      NetworkStore = Server,
      NotAvailable = Unknown,

      [EnumMember]
      Azure = 7,
      // The offsite server library's (264) names.
      local = Local,
      network = Network,
    }


    /// <summary>
    /// InProgress and Postponed mean the operation has not finished yet.
    /// </summary>
    [DataContract]
    public enum OperationResult
    {
      [EnumMember]
      Unknown = 0,

      [EnumMember]
      Success = 1,

      [EnumMember]
      Failed = 2,

      [EnumMember]
      Aborted = 3,

      [EnumMember]
      InProgress = 4,

      [EnumMember]
      Postponed = 5,
      // The offsite server library's (264) names.
      Successful = Success,
      Cancelled = Aborted,
    }


    [DataContract]
    public enum ServerBackupLocationType
    {
      [EnumMember]
      Local = 0,

      [EnumMember]
      Wan = 1,

      [EnumMember]
      None = 2,

      // Server location kinds the console link (140) reports: a general server and an iSCSI backup.
      [EnumMember]
      General = 3,

      [EnumMember]
      IscsiBackUp = 4
    }
    #endregion
  }
}
