using System.CodeDom.Compiler;
using System.Linq;
using System.Runtime.Serialization;

using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    /// <summary>
    /// Settings for reaching the managed-service platform. RenderTo hides every value.
    /// </summary>
    [DataContract]
    public class MspConfigurationOptions : BaseOptions, IMspConfigurationOptions
    {
        public const string BaasApiKey = "<BAAS_API_KEY>";
        public const string AgentApiKey = "<AGENT_API_KEY>";
        /// <summary>
        /// A mutable static that Initialize reads once. It must be assigned before an instance is
        /// initialized, otherwise ProductApiKey stays null.
        /// </summary>
        public static string DefaultConsumerApiKey;

        /// <summary>
        /// Gets the API url used to report tasks to the platform
        /// </summary>
        [DataMember]
        public string PlatformApiUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the RMM provided API key used to report tasks
        /// </summary>
        [DataMember]
        public string PlatformApiKey
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the product API key used to poll configuration from the platform
        /// </summary>
        [DataMember]
        public string ProductApiKey
        {
            get;
            set;
        }

        [DataMember]
        public int SignalerPort
        {
            get;
            set;
        }

        /// <summary>
        /// No Validate override exists, so the URL, keys and port are not range-checked here.
        /// </summary>
        protected override void Initialize()
        {
            this.PlatformApiUrl = "https://platform.example";
            this.PlatformApiKey = "<PLATFORM_API_KEY>";
            this.ProductApiKey = DefaultConsumerApiKey;
            this.SignalerPort = 443;
            // The base is initialized after these defaults, unlike the other option classes, so
            // anything it assigns is applied last.
            base.Initialize();
        }

        /// <summary>
        /// Writes a fixed line in place of the settings, so the URL and keys never appear in
        /// rendered output.
        /// </summary>
        public override void RenderTo(IndentedTextWriter writer)
        {
            writer.WriteLine("Information redacted");
        }
    }
}
