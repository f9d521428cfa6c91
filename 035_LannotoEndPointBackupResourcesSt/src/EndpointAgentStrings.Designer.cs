namespace Lannoto.EndPointBackup.Resources.Strings {
    /// <summary>
    /// The endpoint agent's error texts, looked up by key (see the .resx beside it).
    /// </summary>
    public class EndpointAgentStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal EndpointAgentStrings() {
        }
        
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Lannoto.EndPointBackup.Resources.Strings.EndpointAgentStrings", typeof(EndpointAgentStrings).Assembly);
                }
                return resourceMan;
            }
        }
        
        public static global::System.Globalization.CultureInfo Culture { get; set; }
        
        public static string FailedToSetRestoreLocation => ResourceManager.GetString("FailedToSetRestoreLocation", Culture);
        
        public static string InvalidAgentConfig => ResourceManager.GetString("InvalidAgentConfig", Culture);
    }
}
