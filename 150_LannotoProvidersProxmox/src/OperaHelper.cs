/*
 * Loads the Proxmox controller options on demand and parses VM configuration text into a
 * VmConfiguration. The text comes either from a stream or from a restore session, which first
 * copies the configuration file into memory.
 */
using System.IO;
using System.Text;
using Lannoto.Common.Castle;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Providers.SblStore;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Proxmox;

public static class OperaHelper
{
    /// <summary>
    /// Filled on the first ProxmoxOptions read and reused afterwards; if the component comes back
    /// null, the next read tries again.
    /// </summary>
    private static IProxmoxControllerOptions _proxmoxOptions;

    public static IProxmoxControllerOptions ProxmoxOptions
    {
        get
        {
            if (_proxmoxOptions is null)
                using (var cw = SblStoreHelper.GetInception().GetOptions<IProxmoxControllerOptions>(false))
                    _proxmoxOptions = cw.Component;
            return _proxmoxOptions;
        }
    }

    public static VmConfiguration GetVmConfiguration(IStoreRestoreSession restoreSession, EncryptionKey encryptionKey)
    {
        using var stream = new MemoryStream();
        Tracer.Debug("Retrieved config stream from file", nameof(GetVmConfiguration));
        restoreSession.TransferVmConfigFile(stream, "PMX", encryptionKey);
        // Rewinds after the transfer has written to the stream, so the reader starts at the first
        // byte.
        stream.Position = 0;
        Tracer.Debug("Retrieved config stream", nameof(GetVmConfiguration));
        return GetVmConfiguration(stream, out _);
    }

    public static VmConfiguration GetVmConfiguration(Stream stream, out string vmConfigText)
    {
        // Disposing the StreamReader also disposes the stream passed in.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        vmConfigText = reader.ReadToEnd();
        return new VmConfiguration(vmConfigText);
    }
}
