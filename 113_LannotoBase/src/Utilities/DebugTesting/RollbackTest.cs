namespace Lannoto.Base.Utilities.DebugTesting
{
	using System;

	/// <summary>
	/// Test hook for the rollback paths of backups and transfers: TestRollback throws at the
	/// stage set in ActiveStage, so a test can make a job fail at that point and check that it
	/// rolls back. With ActiveStage left at NotUsed it never throws.
	/// </summary>
	public static class RollbackTest
	{
		public enum RollbackStage
		{
			NotUsed,
			InitialSeed,
			AfterReadingChanges,
			AfterFirstDelta,
			FileDumped,
			FileDelta,
			ArchiveBeforeAbsorb,
			AfterBackupVmdk,
			AfterBackupAllFilesComplete
		}

		public static RollbackStage ActiveStage { get; set; } = RollbackStage.NotUsed;

		public static void TestRollback(RollbackStage stage)
		{
			if (stage != RollbackStage.NotUsed && stage == ActiveStage)
			{
				throw new InvalidOperationException("Rollback test at stage " + stage);
			}
		}
	}
}
