/*
 * Wraps the list of sandbox restore reminders, and the constructor starts it empty so a new
 * instance has an empty list rather than null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class SandboxRestoreSettings
    {
        [DataMember]
        public IEnumerable<SandboxRestoreSetting> Reminders { get; set; }

        public SandboxRestoreSettings()
        {
            Reminders = new List<SandboxRestoreSetting>();
        }
    }
}
