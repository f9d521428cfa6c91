/*
 * Holds a single boolean, CheckCertificateRevocationList, which Initialize sets to true after the
 * base defaults. The class adds no validation of its own.
 */
using System.Runtime.Serialization;

using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Providers.OptionSupport
{
    [DataContract]
    public class SecurityOptions : BaseOptions, ISecurityOptions
    {
        [DataMember]
        public bool CheckCertificateRevocationList
        {
            get;
            set;
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.CheckCertificateRevocationList = true;
        }
    }
}
