/*
 * Holds one Hyper-V snapshot's settings, read from a WMI ManagementObject, plus values derived
 * from them for display. The constructor copies each WMI property into a public field.
 * ParentNodeGuid lazily parses the quoted InstanceID out of the Parent path and caches it.
 * TreeViewName uses InternalCheckPoint to bracket recovery entries.
 */
using System;
using System.Management;

namespace Lannoto.Providers.HyperV.Contracts
{
    public class WMISnapShot
    {
        public string InstanceId;
        public string ConfigurationFile;
        public DateTime CreateTime;
        public string ElementName; //TreeViewName
        public string Parent;
        private string _ParentNodeGuid;
        public int UserSnapShotType;
        public string VirtualSystemIdentifier;
        public string VirtualSystemSubType;
        public string VirtualSystemType;

        public string ParentNodeGuid
        {
            get {

                if (string.IsNullOrEmpty(Parent))
                {
                    return string.Empty;
                }

                // The cache is filled on the first read. Because an empty value counts as unset,
                // an empty result is parsed again on every call.
                if (string.IsNullOrEmpty(_ParentNodeGuid))
                {
                    var separator = "Msvm_VirtualSystemSettingData.InstanceID=";
                    var keyEnd = Parent.IndexOf(separator) + separator.Length;
                    // Takes the text between the first pair of double quotes after the key, so
                    // ...InstanceID="Microsoft:AB12" yields Microsoft:AB12.
                    var valueStart = Parent.IndexOf('"', keyEnd) + 1;
                    var valueEnd = Parent.IndexOf('"', valueStart);
                    var guidValue = Parent.Substring(valueStart, valueEnd - valueStart);
                    _ParentNodeGuid = guidValue;
                }
                
                return _ParentNodeGuid;
            }
        }

        public bool InternalCheckPoint
        {
            get
            {
                // This is a case-sensitive substring test on the type string.
                return VirtualSystemType.Contains("Recovery");
            }
        }

        public string TreeViewName
        {
            get
            {
                //==[ blah ]==
                if (InternalCheckPoint)
                {
                    return "==[ " + ElementName + " ]==";
                }
                else
                {
                    return ElementName;
                }
            }
        }

        public override string ToString()
        {
            return ElementName + " :: " + InstanceId;
        }

        /// <summary>
        /// Leaves every field at its default; with Parent null, ParentNodeGuid returns an empty
        /// string.
        /// </summary>
        public WMISnapShot()
        {
            
        }

        public WMISnapShot(ManagementObject obj)
        {
            InstanceId = obj["InstanceID"].ToString();
            ConfigurationFile = obj["ConfigurationFile"].ToString();
            // CreationTime arrives as a DMTF datetime string, which ManagementDateTimeConverter
            // turns into a local DateTime.
            CreateTime = ManagementDateTimeConverter.ToDateTime(obj["CreationTime"].ToString());
            ElementName = obj["ElementName"].ToString();
            // Only Parent is null-checked here; every other property's ToString call assumes a
            // value is present.
            Parent = obj["Parent"]?.ToString();
            UserSnapShotType = int.Parse(obj["UserSnapShotType"].ToString());
            VirtualSystemIdentifier = obj["VirtualSystemIdentifier"].ToString();
            VirtualSystemSubType = obj["VirtualSystemSubType"].ToString();
            VirtualSystemType = obj["VirtualSystemType"].ToString();

        }
    }
}
