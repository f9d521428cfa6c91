/*
 * Downloads the entity's "VmInfo.altj" custom file from the backup location into memory and
 * deserializes it as JSON into a VmInfoFile. The buffer lives only inside this call and is
 * disposed when the method returns.
 */
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Store.Contracts;
using System.Reflection;
using System.Threading;

namespace Lannoto.Providers.SblStore.Helper
{
    public static class SblCustomFilesHelper
    {
        public static VmInfoFile GetVirtualMachineInfoFile(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, CancellationToken cancellationToken)
        {
            var fileName = "VmInfo.altj";
            Tracer.Info("Download VirtualMachine Info File: " + fileName, MethodBase.GetCurrentMethod());
            using (var memoryStreamFile = new MemoryStream())
            {
                var descriptor = new CustomFileDescriptor(fileName, memoryStreamFile, null, false, true, null, true);
                storeQueryOperation.DownloadEntityCustomFileFromBackupLocation(entity, descriptor, cancellationToken);
                // The download writes into the stream and leaves its position at the end. Without
                // rewinding here, deserialization would start at the end of the stream and read no
                // data.
                memoryStreamFile.Position = 0;

                return JsonSerializerHelper.DeserializeFromStream<VmInfoFile>(memoryStreamFile);
            }
        }
    }
}
