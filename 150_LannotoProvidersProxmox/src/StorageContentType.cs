using System.ComponentModel;

namespace Lannoto.Providers.Proxmox
{
    /// <summary>
    /// Content kinds a storage may hold. The Description text matches the summary text on each
    /// member.
    /// </summary>
    enum StorageContentType
    {
        /// <summary>
        /// Container templates.
        /// </summary>
        [Description("Container templates.")]
        Vztmpl,

        /// <summary>
        /// Allow to store container data.
        /// </summary>
        [Description("Allow to store container data.")]
        Rootdir,

        /// <summary>
        /// Provided by the ESXi special storage.
        /// </summary>
        [Description("Provided by the ESXi special storage.")]
        Import,

        /// <summary>
        /// Snippet files, for example guest hook scripts
        /// </summary>
        [Description("Snippet files, for example guest hook scripts")]
        Snippets,

        /// <summary>
        /// ISO images
        /// </summary>
        [Description("ISO images")]
        Iso,

        /// <summary>
        /// Backup files (vzdump).
        /// </summary>
        [Description("Backup files (vzdump).")]
        Backup,

        /// <summary>
        /// QEMU/KVM VM images.
        /// </summary>
        [Description("QEMU/KVM VM images.")]
        Images,
    }
}
