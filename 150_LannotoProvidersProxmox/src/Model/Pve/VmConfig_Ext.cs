/*
 * Picks out the storage-related entries of a VmConfig and turns a single device key into a
 * VmConfigSetting. Keys in OtherElements are matched against the numbered bus pattern, and only
 * entries whose Media is "disk" are kept. Efidisk0 and Tpmstate0 are appended separately.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Lannoto.Providers.Proxmox.Model.Pve
{
    partial class VmConfig
    {
        /// <summary>
        /// Anchored match on bus plus index 0–99 with no leading zero: "scsi12" matches, while
        /// "scsi012", "scsi100" and "net0" do not.
        /// </summary>
        public static readonly Regex PertinentDevicePattern = new Regex(@"^(ide|scsi|sata|virtio)(0|[1-9][0-9]?)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Iterator method: nothing is read until the result is enumerated, and it reads live state
        /// each time it is enumerated.
        /// </summary>
        public IEnumerable<VmConfigSetting> GetPertinentDevices()
        {
            foreach (var item in OtherElements)
            {
                if (PertinentDevicePattern.Match(item.Key).Success)
                {
                    // A size of -1 is passed because no size is known here; GetDevice passes a
                    // real one.
                    var setting = new VmConfigSetting(item.Key, item.Value.GetString(), -1, "file");
                    if (setting.Media == "disk")
                    {
                        yield return setting;
                    }
                }
            }

            // The EFI and TPM entries skip the Media filter and are yielded whenever set, under
            // the lowercase keys "efidisk0" and "tpmstate0".
            if (Efidisk0 != null)
            {
                yield return new VmConfigSetting("Efidisk0".ToLowerInvariant(), Efidisk0, -1, "file");
            }

            if (Tpmstate0 != null)
            {
                yield return new VmConfigSetting("Tpmstate0".ToLowerInvariant(), Tpmstate0, -1, "file");
            }
        }

        /// <summary>
        /// Checks the two special names first, then any OtherElements key. A name matching neither
        /// throws InvalidOperationException.
        /// </summary>
        public VmConfigSetting GetDevice(string name, long physicalSizeInBytes)
        {
            if (name == "Efidisk0".ToLowerInvariant())
            {
                return new VmConfigSetting("Efidisk0".ToLowerInvariant(), Efidisk0, physicalSizeInBytes, "file");
            }
            if (name == "Tpmstate0".ToLowerInvariant())
            {
                return new VmConfigSetting("Tpmstate0".ToLowerInvariant(), Tpmstate0, physicalSizeInBytes, "file");
            }
            if (OtherElements.TryGetValue(name, out var session))
            {
                return new VmConfigSetting(name, session.GetString(), physicalSizeInBytes, "file");
            }
            throw new InvalidOperationException("Device not found: " + name);
        }
    }
}
