namespace Lannoto.PhysicalBackup.Resources.Strings
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public class CoreServiceStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal CoreServiceStrings()
        {
        }

        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("Lannoto.PhysicalBackup.Resources.Strings.CoreServiceStrings", typeof(CoreServiceStrings).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
