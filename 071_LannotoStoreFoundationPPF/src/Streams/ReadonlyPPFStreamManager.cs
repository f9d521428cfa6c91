using System.IO;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.IO;

namespace Lannoto.Store.Foundation.PPF.Streams
{
    /// <summary>
    /// Shares one stream per PPF among the read-only page stores; the file stays open to writers.
    /// </summary>
    public class ReadonlyPPFStreamManager : ReadWritePPFStreamManager
    {
        public ReadonlyPPFStreamManager(IFolderPPFPathProvider pathProvider, ISmartStreamFactory streamFactory, IPPFOptions ppfOptions)
            : base(pathProvider, streamFactory, ppfOptions)
        {
        }

        protected override FileShare Share => FileShare.ReadWrite;
    }
}
