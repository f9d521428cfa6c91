/*
 * Serialisable options for the service wrapper that hold the DedupService folder path. Assigning a
 * profile path provider rewrites that path against the provider's profile folder.
 */
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Kernel;
using Lannoto.Store.Kernel.OptionSupport;
using Lannoto.Store.Services.Contracts.OptionSupport;

namespace Lannoto.Store.Services.Server.OptionSupport
{
    /// <summary>
    /// Options for the service wrapper.
    /// </summary>
    [DataContract]
    public class ServiceOperativeOptions : BaseOptions, IServiceOperativeOptions
    {
        /// <summary>
        /// Relative path (relative to profile path) to DedupService folder.
        /// </summary>
        public const string DefaultDedupServiceFolderRelativeToProfile = "DedupService";

        [DataMember]
        public string DedupServiceFolder { get; set; }

        public IProfilePathProvider ProfilePathProvider
        {
            // This property is write-only. Each assignment passes the current DedupServiceFolder,
            // the default relative name and value.ProfileFolder to FixLongAndExpandRelative and
            // stores the result, so a null provider throws NullReferenceException.
            set
            {
                this.DedupServiceFolder = global::Lannoto.Store.Kernel.ProfilePathProvider.FixLongAndExpandRelative(DedupServiceFolder, DefaultDedupServiceFolderRelativeToProfile, value.ProfileFolder);
            }
        }
    }
}
