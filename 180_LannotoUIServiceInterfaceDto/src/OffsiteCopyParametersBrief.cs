/*
 * Options for an offsite copy: a seed-to-disk flag and an optional override location.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class OffsiteCopyParametersBrief
    {
        [DataMember]
        public bool SeedToDisk { get; set; }

        /// <summary>
        /// Null unless a caller sets it, since there is no constructor.
        /// </summary>
        [DataMember]
        public BackupLocationBrief OffsiteLocationOverride { get; set; }
    }
}
