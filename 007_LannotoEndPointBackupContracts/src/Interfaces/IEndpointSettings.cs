namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
   using System;
   using System.Collections.Generic;
   using Lannoto.Common.Tracing.Formatters;
   using Data;
   using Data.Licensing;

   /// <summary>
   /// The settings interface for an endpoint
   /// </summary>
   public interface IEndpointSettings : IRenderableAsProperties
   {
      #region New Backup Settings

      /// <summary>
      /// Sets or gets the endpoint id
      /// </summary>
      string Id { get; set; }

      /// <summary>
      /// Sets or gets the MSP entity id
      /// </summary>
      string EntityId { get; set; }

      /// <summary>
      /// Sets or gets the realm id
      /// </summary>
      Guid RealmId { get; set; } // Once a realm with version was created, realm id should NOT be changed till the realm with it's versions is deleted!!!

      /// <summary>
      /// Sets or gets the encryption key to decrypt info in the storage
      /// </summary>
      string EncryptionKey { get; set; }

      /// <summary>
      /// Sets or gets whether backup type
      /// </summary>
      BackupTypes BackupType { get; set; }

      /// <summary>
      /// Sets or gets the backup run schedule
      /// </summary>
      TimeSpan BackupSchedule { get; set; }

      /// <summary>
      /// Sets or gets the endpoint approval state
      /// </summary>
      bool IsApproved { get; set; }

      /// <summary>
      /// Sets or gets the endpoint licensed state
      /// </summary>
      bool IsLicensed { get; set; }

      /// <summary>
      /// Sets or gets the backup disabled state
      /// </summary>
      bool IsDisabled { get; set; }

      /// <summary>
      /// Sets or gets whether to limit the backup time
      /// </summary>
      bool BackupLimitTime { get; set; }

      /// <summary>
      /// Sets or gets the end time for limiting the backup
      /// </summary>
      TimeSpan BackupLimitTimeEnd { get; set; }

      /// <summary>
      /// Sets or gets the start time for limiting the backup
      /// </summary>
      TimeSpan BackupLimitTimeStart { get; set; }

      /// <summary>
      /// Sets or gets whether to restrict to older version or not
      /// </summary>
      bool RetentionPolicy { get; set; }

      /// <summary>
      /// Sets or gets the value of the restriction version
      /// </summary>
      int RetentionPolicyValue { get; set; }

      /// <summary>
      /// Sets or gets bandwidth throttle state
      /// </summary>
      bool BandwidthThrottle { get; set; }

      /// <summary>
      /// Sets or gets bandwidth throttle value
      /// </summary>
      int BandwidthThrottleValue { get; set; }

      /// <summary>
      /// Sets or gets the license state
      /// </summary>
      LicenseInformation LicenseInformation { get; set; }

      /// <summary>
      /// Sets or gets whether to warn missing directory or not
      /// </summary>
      bool WarnMissingDirectory { get; set; }

      /// <summary>
      /// Sets or gets whether to warn skipped compressed or encrypted or not
      /// </summary>
      bool WarnSkippedCompOrEnc { get; set; }

      /// <summary>
      /// Sets or gets whether to warn skipped sparse files or not
      /// </summary>
      bool WarnSkippedSparseFiles { get; set; }

      /// <summary>
      /// Sets or gets the endpoint settings version
      /// </summary>
      EndpointSettingsVersions SettingsVersion { get; set; }

      /// <summary>
      /// Sets or gets the EPM msp settings (this exist on the EPM)
      /// </summary>
      EndpointManagerMspSettings EndpointManagerMspSettings { get; set; }

      /// <summary>
      /// Sets or gets the list of included directories
      /// </summary>
      List<PolicyIncludedDirectory> IncludedDirectoryList { get; set; }

      #endregion

      #region Methods
      /// <summary>
      /// Compares encryption keys between this object and a new settings object
      /// </summary>
      /// <param name="newEndpointSettings">An endpoint settings object</param>
      /// <returns></returns>
      bool IsEncryptionKeyChanged(IEndpointSettings newEndpointSettings);
      #endregion
   }
}
