namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_029_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %1 does not exist on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_029_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_029_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify a cluster CSV volume exists, then attempt the configuration Validate and Save..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_029_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_029_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_030 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_030", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_030_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resource not found while bringing online VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_030_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_030_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Repair failover cluster if possible, then attempt the configuration Validate and Save..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_030_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_030_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_031 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_031", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_031_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_031_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Corrupt cluster database while listing VM resource details on %1..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_031_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_031_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_031_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_031_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Establish health of cluster / HA postures and attempt configuration Validate and Save..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_031_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_031_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_031_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_031_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_032 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_032", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_032_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_032_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to bring online VM %1 on %2. Generic failure..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_032_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_032_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_032_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_032_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The failover cluster can potentially be repaired, if so do so, then attempt configuration Validate and Save..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_032_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_032_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_032_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_032_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_033 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_033", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_033_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_033_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VM %1 is not clustered on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_033_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_033_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check failover cluster manager for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_033_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_033_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The failover cluster role for the VM likely needs to be repaired, if so do so, then attempt configuration Validate and Save..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_033_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_033_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_033_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_033_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_034 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_034", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_034_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_034_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VM %1 was not found on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_034_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_034_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify VM VID %1 exists..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_034_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_034_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_034_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_034_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_034_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_034_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_035 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_035", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_035_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_035_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unexpected response from %1..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_035_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_035_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_035_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_035_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The failover cluster can potentially be repaired, if so do so, then attempt configuration Validate and Save..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_035_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_035_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_035_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_035_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_036 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_036", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_036_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_036_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Syncronization of artifacts failed while bringing online VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_036_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_036_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_036_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_036_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify the clustered Lannoto appliance virtual machine end point IP address and port are configured to be accepting and available across the cluster.  If corrected, attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_036_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_036_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_036_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_036_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_037 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_037", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_037_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_037_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cluster resource details misnamed for VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_037_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_037_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_037_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_037_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rename the clustered VM resource name to reflect its true name, then attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_037_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_037_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_037_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_037_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_038 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_038", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_038_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_038_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VM %1 is not responding on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_038_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_038_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_038_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_038_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cycle power to the VM, or its failover node, or both, then attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_038_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_038_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_038_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_038_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_039 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_039", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_039_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_039_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VM online failed due to a cluster nonexistent or excluded storage resource on %1..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_039_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_039_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %2/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_039_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_039_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add or enable a clustered CSV storage resource then attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_039_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_039_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_039_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_039_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_040 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_040", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_040_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_040_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Timeout bringing online VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_040_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_040_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_040_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_040_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Repair failover cluster if possible, and/or restart host to proceed, then attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_040_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_040_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_040_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_040_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_041 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_041", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_041_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_041_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to clean Instant Restore remnants from cluster resources of VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_041_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_041_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_041_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_041_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Establish health of cluster / HA postures and attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_041_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_041_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_041_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_041_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_042 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_042", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_042_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_042_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to clean Instant Restore remnants from VM configuration of VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_042_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_042_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_042_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_042_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Establish health of cluster / HA postures and attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_042_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_042_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_042_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_042_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_043 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_043", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_043_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_043_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to revert Instant Restore remapping of VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_043_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_043_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_043_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_043_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Establish health of cluster / HA postures and attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_043_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_043_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_043_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_043_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_044 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_044", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_044_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_044_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to remove remapping, cluster-related, state from the Lannoto appliance %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_044_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_044_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_044_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_044_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Establish health of cluster / HA postures and attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_044_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_044_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_044_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_044_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_045 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_045", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_045_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_045_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Generic failure during Instant Restore of VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_045_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_045_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_045_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_045_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Establish health of cluster / HA postures and attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_045_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_045_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_045_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_045_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_046 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_046", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_046_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_046_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to remove stopped resource of %1 from failover cluster on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_046_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_046_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_046_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_046_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Establish health of cluster / HA postures and attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_046_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_046_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_046_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_046_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_047 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_047", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_047_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_047_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cluster failover failed in source of VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_047_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_047_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_047_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_047_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Establish health of cluster / HA postures and attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_047_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_047_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_047_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_047_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_048 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_048", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_048_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_048_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cluster failover failed in destination of VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_048_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_048_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_048_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_048_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Establish health of cluster / HA postures and attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_048_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_048_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_048_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_048_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_049 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_049", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_049_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_049_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resources of VM %1 are not all specifically on a single node on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_049_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_049_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_049_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_049_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to If already partially online then bring fully offline, then attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_049_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_049_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_049_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_049_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_050 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_050", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instant boot failed while bringing online VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_050_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_050_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_050_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_050_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_050_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_050_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_050_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_050_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_051 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_051", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_051_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_051_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cluster database corrupt during Instant Restore of VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_051_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_051_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause and validate that a virtual machine resource exists in the failover cluster for the requested virtual machine on the VM host node that the requested virtual machine is being booted on..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_051_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_051_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Establish health of cluster / HA postures and attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_051_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_051_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_051_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_051_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_052 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_052", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;director/icons/alert_error.png&gt;.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_052_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_052_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Status of network resource of VM %1 is unexpected on %2. Generic cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_052_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_052_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check %3/hyperv-host.log on the failover cluster node for indication of the cause..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_052_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_052_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Repair failover cluster if possible, then attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_052_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_052_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_052_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_052_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to bring online VM %1 on %2. Check %3/hyperv-host.log on the failover cluster node for indication of the cause. If corrected, attempt retry..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_053 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_053", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_054 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_054", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to bring online VM %1 on %2..
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_054_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_054_SHOW", resourceCulture);
            }
        }
    }
}
