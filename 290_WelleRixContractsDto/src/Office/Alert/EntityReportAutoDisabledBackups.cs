using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Alert
{
    /// <summary>
    /// Backups of an entity that were switched off automatically.
    /// </summary>
    [DataContract]
    [Serializable]
    public class EntityReportAutoDisabledBackups
    {
    }
}
