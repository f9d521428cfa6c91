/*
 * Selects what a data verification covers: a backup location, a list of VM selectors and a count
 * of days of backups. It renders them as indented text lines for tracing.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations
{
    [DataContract]
    public class DataVerificationSelector : IRenderable
    {
        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        [DataMember]
        public List<VmSelector> VmDetails { get; set; }

        [DataMember]
        public int DaysWorthOfBackups { get; set; }

        /// <summary>
        /// Each line starts with a tab and a padded label, and a null location leaves the label
        /// with nothing after it. With two selectors, this writes two lines, then a count line
        /// reading 2, then three lines per selector, nine lines in all.
        /// </summary>
        public void RenderTo(IndentedTextWriter writer)
        {
            writer.WriteLine("\tBackupLocation:                " + (BackupLocation != null ? BackupLocation.ToString() : null));
            writer.WriteLine("\tDaysWorthOfBackups:            " + DaysWorthOfBackups);

            if (VmDetails != null)
            {
                writer.WriteLine("\tVM Details:                    " + VmDetails.Count());
                foreach (var item in VmDetails)
                {
                    item.RenderTo(writer);
                }
            }
            else
            {
                writer.WriteLine("\tVmDetails:                     NULL");
            }
        }
    }
}
