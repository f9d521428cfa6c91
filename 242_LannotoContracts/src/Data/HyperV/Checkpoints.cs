/*
 * Holds the backup consistency level enum, where ApplicationConsistent is 1 and CrashConsistent
 * follows as 2.
 */
namespace Lannoto.Contracts.Data.HyperV
{ 
    public class Checkpoints
    { 
        public enum BackupConsistencyLevel
        {
            ApplicationConsistent = 1,
            CrashConsistent
        }
    }
}
