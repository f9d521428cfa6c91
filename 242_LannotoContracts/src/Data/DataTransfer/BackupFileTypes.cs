/*
 * Builds backup file names by appending fixed suffixes to a path, and defines a flag-style
 * treatment type with helpers that test and set its compression, RLE and encryption bits. The
 * suffix helpers do no checking or normalising of the path. The treatment helpers work only on the
 * enum's integer bits. Every defined treatment value has bit 0 set, the same bit as None.
 */
namespace Lannoto.Contracts.Data.DataTransfer
{
	/// <summary>
	/// Each method returns its argument with one fixed suffix appended. With the default empty
	/// path, or with null, the result is the bare suffix: StandardExtension() gives ".alt" and
	/// StandardExtension("x") gives "x.alt".
	/// </summary>
	public static class BackupFileTypes
	{
     public static string StandardExtension(string filePath = "") {
      return filePath + ".alt";
     }

     public static string Signature_File(string filePath = "") {
      return filePath + ".dtsign";
     }

     /// <summary>
     /// Several suffixes begin with another one: ".dtsign" is the start of ".dtsign_verif" and of
     /// the seedcopy forms. Telling these files apart by suffix therefore needs a whole-suffix
     /// match, not a starts-with or contains test.
     /// </summary>
     public static string Signature_FileOld(string filePath = "") {
      return filePath + ".dtsign_seedcopy";
     }

     public static string Signature_FileOldRestoreDb(string filePath = "") {
      return filePath + ".dtsign_seedcopy_restoredb";
     }

     public static string Signature_FileForDumpVerification(string filePath = "") {
      return filePath + ".dtsign_seedcopy_dumpverif";
     }

     public static string Signature_FileVerif(string filePath = "") {
      return filePath + ".dtsign_verif";
     }

     public static string Signature_FileOffsiteCopy(string filePath = "") {
      return filePath + ".dtsign_offsitecopy";
     }

     public static string Delta_DBFile(string filePath = "") {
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
     

     /// <summary>
     /// Likewise ".data" begins the other data suffixes here, such as ".data_prev" and ".data_new".
     /// </summary>
     public static string Delta_DataFile(string filePath = "") {
       return filePath + ".data";
     }
     public static string Delta_DataFile_Inter(string filePath = "") {
       return filePath + ".data_inter";
     }
     public static string Delta_DataFile_Previous(string filePath = "") {
       return filePath + ".data_prev";
     }
     public static string Delta_DataFile_New(string filePath = "") {
       return filePath + ".data_new";
     }
     public static string Delta_DataFile_Updating(string filePath = "") {
       return filePath + ".data_updating";
     }
     public static string Delta_DataFile_RolledBack(string filePath = "") {
       return filePath + ".data_rolledback";
     }

     public static string Delta_RestoreDB(string filePath = "") {
       return filePath + ".dtrestore";
     }
     public static string Delta_RestoreDBExpress(string filePath = "") {
       return filePath + ".dtrestorex";
     }
     public static string PagingFile(string filePath = "") {
       return filePath + ".dtpage";
     }

     public static string Extents_DBFile(string filePath = "")
     {
      return filePath + ".extents";
     }
	}

  public static class Treatment {
    /// <summary>
    /// Each flag sits in its own hex digit: None is 0x1, the compress bit 0x10000, the encrypt bit
    /// 0x100000 and the RLE bit 0x1000000. So CompRleEncrypt (0x1110001) is None plus all three.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public enum TreatmentType {
      /// 1
      [System.Runtime.Serialization.EnumMember]
      None = 1,       // -----
      /// 65537
      [System.Runtime.Serialization.EnumMember]
      CompFull = 65537, // -C--
      /// 16842753
      [System.Runtime.Serialization.EnumMember]
      CompRle = 16842753,   // CR--
      /// 1048577
      [System.Runtime.Serialization.EnumMember]
      Encrypt = 1048577,          // --E-
      /// 1114113
      [System.Runtime.Serialization.EnumMember]
      CompFullEncrypt = 1114113, // -CE-
      /// 17891329
      [System.Runtime.Serialization.EnumMember]
      CompRleEncrypt = 17891329,   // CRE-
    }

    /// <summary>
    /// Checks the treatment for compression
    /// </summary>
    public static bool IsCompressed(TreatmentType dbt) {
      // Masking CompFull with ~None leaves only 0x10000. CompRle also carries that bit, so RLE
      // values count as compressed too.
      return ((dbt & (TreatmentType.CompFull & ~TreatmentType.None)) != 0);
    }

    /// <summary>
    /// Checks whether the treatment is for encrypted data
    /// </summary>
    public static bool IsEncrypted(TreatmentType dbt) {
      return ((dbt & (TreatmentType.Encrypt & ~TreatmentType.None)) != 0);
    }


    /// <summary>
    /// Checks whether the treatment uses RLE gaps compression
    /// </summary>
    public static bool IsRle(TreatmentType dbt) {
      // CompRle without the CompFull bits leaves 0x1000000, so only CompRle and CompRleEncrypt
      // pass.
      return ((dbt & (TreatmentType.CompRle & ~TreatmentType.CompFull)) != 0);
    }

    /// <summary>
    /// Check whether the treatment excludes all processing
    /// </summary>
    public static bool IsPlaintext(TreatmentType dbt) {
      // Uses equality because bit 0 is shared by every value, so a bit test on None would match
      // all of them.
      return dbt == TreatmentType.None;
    }


    /// <summary>
    /// Sets the treatment to be compressed
    /// </summary>
    public static TreatmentType AddCompression(TreatmentType dbt) {
      // Sets only the 0x10000 bit. None becomes CompFull, and Encrypt (0x100001) becomes
      // CompFullEncrypt (0x110001); the RLE bit is never added here.
      return dbt | (TreatmentType.CompFull & ~TreatmentType.None);
    }

    /// <summary>
    /// Sets the treatment to be encrypted
    /// </summary>
    public static TreatmentType AddEncryption(TreatmentType dbt) {
      // For example, CompRle (0x1010001) becomes CompRleEncrypt (0x1110001).
      return dbt | (TreatmentType.Encrypt & ~TreatmentType.None);
    }
  }
}
