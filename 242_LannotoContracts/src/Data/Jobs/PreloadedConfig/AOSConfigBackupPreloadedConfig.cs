/*
 * Empty data-contract subtype of BasePreloadedConfig, registered among its known types.
 */
namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig {
    using Config;
    using Licensing;
    using System.Runtime.Serialization;

    [DataContract]
    public class AOSConfigBackupPreloadedConfig : BasePreloadedConfig {

    }
}
