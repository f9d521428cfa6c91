/*
 * Describes a restorable machine: its name, entity identifier, realm folder path, key check value
 * and whether it needs UEFI.
 */
using Lannoto.Store.Contracts;

namespace Lannoto.WindowsAgent.Contracts.Data.Repository
{
    public class RestorableServerDetailsAos
    {
        public bool MachineRequiresUefi { get; set; }
        public string MachineName { get; set; }
        public string KeyCheckValue { get; set; }
        public string RealmFolderPath { get; set; }
        public EntityIdentifier EntityIdentifier { get; set; }
    }
}
