/*
 * Names a customer, cluster and VM to select, and writes them as three tab-indented trace lines.
 */
using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations
{
    [DataContract]
    public class VmSelector : IRenderable
    {
        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VmId { get; set; }

        /// <summary>
        /// Shared value that every new selector takes as its CustomerId; ClusterId and VmId start
        /// null.
        /// </summary>
        public static readonly string AllCustomers = string.Empty;

        public VmSelector()
        {
            CustomerId = AllCustomers;
        }

        /// <summary>
        /// A null member prints as its label with nothing after it.
        /// </summary>
        public void RenderTo(IndentedTextWriter writer)
        {
            writer.WriteLine("\tCustomerId:                     " + CustomerId);
            writer.WriteLine("\tClusterId:                      " + ClusterId);
            writer.WriteLine("\tVmId:                           " + VmId);
        }
    }
}
