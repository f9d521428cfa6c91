namespace RenvaNor.Contracts.CloudStorage.Data
{
	/// <summary>
	/// These values are stored and exchanged, so the numbers behind each name must stay fixed.
	/// </summary>
	public static class CloudEnums
	{
		/// <summary>
		///		<para>type of file to be stored in azure</para>
		///		<para>Be nice when modifying: You can never REALLY delete a value once it was out in the wild. You can only mark it as obsolete.</para>
		/// </summary>
		public enum FileType
		{
			/// <summary>
			/// Numbers are explicit here, so reordering the names does not change stored values.
			/// </summary>
			Unknown = 0,
			MappingDb = 1,
			LifetimeDb = 2,
			BackupDataDb = 3,
			ConfigFile = 4
		}

		/// <summary>
		///		<para>type of session</para>
		///		<para>Be nice when modifying: You can never REALLY delete a value once it was out in the wild. You can only mark it as obsolete.</para>
		/// </summary>
		public enum SessionType
		{
			/// <summary>
			/// Numbers are implicit, from 0 to 4. Inserting or reordering a name shifts every later
			/// value.
			/// </summary>
			Unknown,
			Backup,
			Restore,
			Retention,
			RestoreableVersions,
			RetentionTest,
			BackupOrRestore,
			DataDeduplicationMaintenance
		}

		/// <summary>
		///		<para>which compression algorithm is used</para>
		///		<para>Be nice when modifying: You can never REALLY delete a value once it was out in the wild. You can only mark it as obsolete.</para>
		/// </summary>
		public enum CompressionAlgorithm : ushort
		{
			/// <summary>
			/// Printed by name in ToStringFromParameters, so renaming changes selector strings.
			/// </summary>
			QuickLZ = 0,
			SharpZipLib = 1,
			None,
			LZ4
		}

		/// <summary>
		///		<para>which encryption algorithm is used</para>
		///		<para>Be nice when modifying: You can never REALLY delete a value once it was out in the wild. You can only mark it as obsolete.</para>
		/// </summary>
		public enum EncryptionAlgorithm : ushort
		{
			None = 0,
			Aes256 = 1,
			AES256GCM
		}

		/// <summary>
		///		<para>if there is CloudOperationAlreadyRunningException, this specifies the reason</para>
		///		<para>Be nice when modifying: You can never REALLY delete a value once it was out in the wild. You can only mark it as obsolete.</para>
		/// </summary>
		public enum OperationAlreadyRunningReason
		{
			/// <summary>
			/// Implicit values. New names must be appended only at the end.
			/// </summary>
			Unknown,
			RetentionRunning,
			BackupRunning,
			VmOperationAlreadyRunning,
			InfoContainerAlreadyLeased,
			AnotherSessionRunningOnTheSameRealm,
			AnotherInstallationRunningOnTheSameCustomer
		}

		/// <summary>
		///		<para>if there is CloudResetException, this specifies the reason</para>
		///		<para>Be nice when modifying: You can never REALLY delete a value once it was out in the wild. You can only mark it as obsolete.</para>
		/// </summary>
		public enum ResetReason
		{
			/// <summary>
			/// Implicit values. New names must be appended only at the end.
			/// </summary>
			Unknown,
			BackupDataDbNotFound,
			BackupDataDbCorrupted,
			Missing,
			DSReset,
			DSFailure
		}
	}
}
