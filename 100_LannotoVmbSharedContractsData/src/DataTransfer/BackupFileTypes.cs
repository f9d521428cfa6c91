/*
 * Builds the names of the files that make up a backup by appending a fixed suffix to a base path.
 * There is one suffix each for the standard file, the signature files, the delta database and data
 * files with their intermediate stages, the restore databases, a paging file and extents. Every
 * method is plain string concatenation, so with no argument it returns the bare suffix. A null
 * path gives the same result, since concatenating null adds nothing.
 */
namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer
{
    public static class BackupFileTypes
    {
        /// <summary>
        /// For example, StandardExtension("vm1") returns "vm1.alt", and StandardExtension() returns
        /// ".alt".
        /// </summary>
        public static string StandardExtension(string filePath = "")
        {
            return filePath + ".alt";
        }

        /// <summary>
        /// Six signature suffixes start with .dtsign and six data suffixes start with .data, so
        /// telling these files apart needs an exact match on the end of the name. A substring test
        /// for .dtsign matches all six.
        /// </summary>
        public static string Signature_File(string filePath = "")
        {
            return filePath + ".dtsign";
        }

        public static string Signature_FileOld(string filePath = "")
        {
            return filePath + ".dtsign_seedcopy";
        }

        public static string Signature_FileOldRestoreDb(string filePath = "")
        {
            return filePath + ".dtsign_seedcopy_restoredb";
        }

        public static string Signature_FileForDumpVerification(string filePath = "")
        {
            return filePath + ".dtsign_seedcopy_dumpverif";
        }

        public static string Signature_FileVerif(string filePath = "")
        {
            return filePath + ".dtsign_verif";
        }

        public static string Signature_FileOffsiteCopy(string filePath = "")
        {
            return filePath + ".dtsign_offsitecopy";
        }

        public static string Delta_DBFile(string filePath = "")
        {
            return filePath + ".dtddb";
        }

        public static string Delta_DBFile_Plain(string filePath = "")
        {
            return filePath + ".dtddb_plain";
        }

        public static string Delta_DBFile_Treated(string filePath = "")
        {
            return filePath + ".dtddb_treated";
        }

        public static string Delta_DataFile(string filePath = "")
        {
            return filePath + ".data";
        }

        public static string Delta_DataFile_Inter(string filePath = "")
        {
            return filePath + ".data_inter";
        }

        public static string Delta_DataFile_Previous(string filePath = "")
        {
            return filePath + ".data_prev";
        }

        public static string Delta_DataFile_New(string filePath = "")
        {
            return filePath + ".data_new";
        }

        public static string Delta_DataFile_Updating(string filePath = "")
        {
            return filePath + ".data_updating";
        }

        public static string Delta_DataFile_RolledBack(string filePath = "")
        {
            return filePath + ".data_rolledback";
        }

        /// <summary>
        /// The express variant differs only by a trailing x, so .dtrestorex names still contain
        /// .dtrestore.
        /// </summary>
        public static string Delta_RestoreDB(string filePath = "")
        {
            return filePath + ".dtrestore";
        }

        public static string Delta_RestoreDBExpress(string filePath = "")
        {
            return filePath + ".dtrestorex";
        }

        public static string PagingFile(string filePath = "")
        {
            return filePath + ".dtpage";
        }

        public static string Extents_DBFile(string filePath = "")
        {
            return filePath + ".extents";
        }
    }
}
