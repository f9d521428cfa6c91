/*
 * BackupFileTypes appends a fixed suffix to a path to name the companion files of a backup, and
 * Treatment records how stored data was processed. For example, Delta_DataFile("vm1") gives
 * "vm1.data" and Delta_DataFile_Previous("vm1") gives "vm1.data_prev". TreatmentType holds
 * compression, RLE and encryption as separate bits. The Is* helpers test one bit each, and the
 * Add* helpers OR a bit in. Every member is static and keeps no state, so the methods can be
 * called in any order.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer
{
    public static class BackupFileTypes
    {

        public static string StandardExtension(string filePath = "")
        {
            return filePath + ".alt";
        }

        /// <summary>
        /// Each Signature_* suffix starts with ".dtsign". A plain prefix or substring test on
        /// ".dtsign" would match all six variants, so compare whole suffixes to tell them apart.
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
            // this only holds the top level signature, not all the data for those records.
            return filePath + ".dtsign_verif";
        }

        public static string Signature_FileOffsiteCopy(string filePath = "")
        {
            return filePath + ".dtsign_offsitecopy";
        }

        /// <summary>
        /// The three delta DB names differ only after ".dtddb", in the same way that the ".data"
        /// family below differs only after ".data".
        /// </summary>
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

    public static class Treatment
    {
        /// <summary>
        /// Treatments are passed around as bit flags to make manipulating and combining them less complex.
        /// You likely only need to use `AND` to test the treatment type and so never have to worry about 'bit reading' stuff.
        /// Treat this enum and these functions as 'read only' and authorative in terms of what bit flags are in use.
        /// </summary>
        [DataContract]
        public enum TreatmentType
        {
            /// <summary>
            /// Every member, None included, has bit 0 set, so no value is zero. Bit 0 never
            /// overlaps the three feature flags, so the And tests below still work on None.
            /// </summary>
            [EnumMember] None = 0b_0000_0000_0000_0000_0000_0000_0001,
            [EnumMember] CompFull = 0b_0000_0000_0001_0000_0000_0000_0001,
            /// <summary>
            /// CompRle also carries the compression bit (1 &lt;&lt; 16), so IsCompressed(CompRle)
            /// is true. Test IsRle to tell run-length compression from full compression.
            /// </summary>
            [EnumMember] CompRle = 0b_0001_0000_0001_0000_0000_0000_0001,
            [EnumMember] Encrypt = 0b_0000_0001_0000_0000_0000_0000_0001,
            [EnumMember] CompFullEncrypt = 0b_0000_0001_0001_0000_0000_0000_0001,
            [EnumMember] CompRleEncrypt = 0b_0001_0001_0001_0000_0000_0000_0001
        }

        /// <summary>
        /// The flags sit at bits 16, 20 and 24. Their values are CompressionFlag 0x10000,
        /// EncryptionFlag 0x100000 and RleFlag 0x1000000.
        /// </summary>
        private const int CompressionFlag = 0b_0000_0000_0001_0000_0000_0000_0000;
        private const int EncryptionFlag = 0b_0000_0001_0000_0000_0000_0000_0000;
        private const int RleFlag = 0b_0001_0000_0000_0000_0000_0000_0000;

        /// <summary>
        /// The result is non-zero only if the compression bit is present. CompFull, CompRle,
        /// CompFullEncrypt and CompRleEncrypt return true; None and Encrypt return false.
        /// </summary>
        public static bool IsCompressed(TreatmentType dbt)
        {
            return (dbt & (TreatmentType)CompressionFlag) != 0;
        }

        public static bool IsEncrypted(TreatmentType dbt)
        {
            return (dbt & (TreatmentType)EncryptionFlag) != 0;
        }

        public static bool IsRle(TreatmentType dbt)
        {
            return (dbt & (TreatmentType)RleFlag) != 0;
        }

        /// <summary>
        /// This is an exact match on None, not a flag test. Any value with a feature bit, or an
        /// undeclared combination, returns false.
        /// </summary>
        public static bool IsPlaintext(TreatmentType dbt)
        {
            return dbt == TreatmentType.None;
        }

        /// <summary>
        /// dbt is a by-value enum parameter, so |= changes only the local copy and the caller must
        /// use the return value. Example: AddCompression(Encrypt) yields CompFullEncrypt, and
        /// AddCompression(CompFull) returns it unchanged. No helper adds the RLE bit.
        /// </summary>
        public static TreatmentType AddCompression(TreatmentType dbt)
        {
            // |= is a bitwise OR assignment. (x or y)		
            return dbt |= (TreatmentType)CompressionFlag;
        }

        public static TreatmentType AddEncryption(TreatmentType dbt)
        {
            // |= is a bitwise OR assignment. (x or y)
            return dbt |= (TreatmentType)EncryptionFlag;
        }
    }
}
