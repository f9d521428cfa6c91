/*
 * Holds an array of paths and an array of string key-value pairs, without data contract
 * attributes.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    public class VirtualMachineEdbInfo
    {
        public string[] Paths { get; set; }
        public KeyValuePair<string, string>[] Edbs { get; set; }
    }
}
