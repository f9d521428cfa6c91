/*
 * Encodes how data was transformed as enum values built from bit masks. Its helpers test for, or
 * add, the compression, encryption and RLE bits.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer
{
    public static class Treatment
    {
        [DataContract]
        public enum TreatmentType
        {
            [EnumMember]
            None = 0x00001,

            [EnumMember]
            CompFull = 0x10001,

            [EnumMember]
            CompRle = 0x1010001,

            [EnumMember]
            Encrypt = 0x100001,

            [EnumMember]
            CompFullEncrypt = 0x110001,

            [EnumMember]
            CompRleEncrypt = 0x1110001,

            // Stages of data copied between stores, on bits of their own above the ones the
            // helpers below test.
            [EnumMember]
            Raw = 0x10000001,

            [EnumMember]
            Processed = 0x20000001
        };

        public static bool IsCompressed(TreatmentType dbt)
        {
            // Tests 0x10000, which CompRle also sets, so IsCompressed(CompRle) is true.
            // CompRleEncrypt (0x1110001) passes all three bit tests.
            return (dbt & (TreatmentType)0x10000) != 0;
        }

        public static bool IsEncrypted(TreatmentType dbt)
        {
            return (dbt & (TreatmentType)0x100000) != 0;
        }

        public static bool IsRle(TreatmentType dbt)
        {
            return (dbt & (TreatmentType)0x1000000) != 0;
        }

        public static bool IsPlaintext(TreatmentType dbt)
        {
            // Exact match, so any value with a treatment bit, and also Raw and Processed, is not
            // plaintext.
            return (dbt == TreatmentType.None);
        }

        public static TreatmentType AddCompression(TreatmentType dbt)
        {
            // OR keeps the existing bits. AddCompression(None) gives 0x10001, which is CompFull,
            // and AddEncryption on that gives CompFullEncrypt.
            return (dbt | (TreatmentType)0x10000);
        }

        public static TreatmentType AddEncryption(TreatmentType dbt)
        {
            return (dbt | (TreatmentType)0x100000);
        }
    };
}
