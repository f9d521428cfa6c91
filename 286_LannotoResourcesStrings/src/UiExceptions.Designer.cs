#pragma warning disable 1591

namespace Lannoto.Resources.Strings {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class UiExceptions {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal UiExceptions() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Lannoto.Resources.Strings.UiExceptions", typeof(UiExceptions).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ALTERR_AGENTSERVICE_604 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_604_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_604_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_604_SQL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604_SQL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_604_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_604_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_605 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_605_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_605_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_605_SQL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605_SQL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_605_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_605_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_MIGRATION_001 {
            get {
                return ResourceManager.GetString("ALTERR_MIGRATION_001", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_001 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_002 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_002", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_003 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_003", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_004 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_004", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_005 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_005", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_006 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_006", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_007 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_007", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_008 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_008", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_009 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_009", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_010 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_010", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_011 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_011", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_012 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_012", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_013 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_013", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_014 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_014", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_015 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_015", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_016 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_016", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_017 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_017", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_018 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_018", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_019 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_019", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_020 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_020", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_021 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_021", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_022 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_022", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_023 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_023", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_024 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_024", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_025 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_025", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_026 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_026", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_027 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_027", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_028 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_028", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_029 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_029", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_030 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_030", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_031 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_031", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_032 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_032", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_033 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_033", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_034 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_034", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_035 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_035", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_036 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_036", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_037 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_037", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_038 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_038", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_039 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_039", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_040 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_040", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_041 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_041", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_042 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_042", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_043 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_043", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_044 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_044", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_045 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_045", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_046 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_046", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_047 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_047", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_048 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_048", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_049 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_049", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_050 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_050", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_051 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_051", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_052 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_052", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_053 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_053", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_054 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_054", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_055 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_055", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_056 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_056", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_057 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_057", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_058 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_058", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_059 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_059", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_060 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_060", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_061 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_061", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_062 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_062", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_063 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_063", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_064 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_064", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_065 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_065", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_066 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_066", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_067 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_067", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_068 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_068", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_069 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_069", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_070 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_070", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_071 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_071", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_072 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_072", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_073 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_073", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_074 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_074", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_075 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_075", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_076 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_076", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_077 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_077", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_078 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_078", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_079 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_079", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_080 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_080", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_081 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_081", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_082 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_082", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_083 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_083", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_084 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_084", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_085 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_085", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_086 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_086", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_087 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_087", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_088 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_088", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_089 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_089", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_090 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_090", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_091 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_091", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_093 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_093", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_094 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_094", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_095 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_095", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_097 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_097", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_098 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_098", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_099 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_099", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_100 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_100", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_101 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_101", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_102 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_102", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_103 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_103", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_104 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_104", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_105 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_105", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_106 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_106", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_107 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_107", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_108 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_108", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_109 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_109", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_111 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_111", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_112 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_112", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_113 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_113", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_114 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_114", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_115 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_115", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_116 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_116", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_117 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_117", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_118 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_118", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_119 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_119", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_120 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_120", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_121 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_121", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_122 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_122", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_123 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_123", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_124 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_124", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_125 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_125", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_126 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_126", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_127 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_127", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_128 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_128", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_129 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_129", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_130 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_130", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_131 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_131", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_132 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_132", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_133 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_133", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_134 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_134", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_135 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_135", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_136 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_136", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_137 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_137", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_138 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_138", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_139 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_139", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_140 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_140", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_141 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_141", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_142 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_142", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_143 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_143", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_144 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_144", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_145 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_145", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_146 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_146", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_147 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_147", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_148 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_148", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_149 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_149", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_150 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_150", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_151 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_151", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_152 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_152", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_153 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_153", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_154 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_154", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_155 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_155", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_156 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_156", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_157 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_157", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_158 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_158", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_159 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_159", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_160 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_160", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_161 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_161", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_162 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_162", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_163 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_163", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_164 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_164", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_165 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_165", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_166 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_166", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_167 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_167", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_168 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_168", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_169 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_169", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_170 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_170", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_171 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_171", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_172 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_172", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_173 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_173", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_174 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_174", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_175 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_175", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_176 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_176", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_177 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_177", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_178 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_178", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_179 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_179", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_180 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_180", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_181 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_181", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_182 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_182", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_183 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_183", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_184 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_184", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_185 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_185", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_186 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_186", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_187 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_187", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_188 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_188", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_189 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_189", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_190 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_190", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_191 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_191", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_192 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_192", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_193 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_193", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_194 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_194", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_195 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_195", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_196 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_196", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_197 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_197", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_198 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_198", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_199 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_199", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_200 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_200", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_201 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_201", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_202 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_202", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_203 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_203", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_204 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_204", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_205 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_205", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_206 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_206", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_207 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_207", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_208 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_208", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_209 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_209", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_210 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_210", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_211 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_211", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_212 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_212", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_213 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_213", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_214 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_214", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_215 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_215", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_216 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_216", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_217 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_217", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_218 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_218", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_219 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_219", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_220 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_220", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_221 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_221", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_222 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_222", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_223 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_223", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_224 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_224", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_225 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_225", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_226 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_226", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_227 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_227", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_228 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_228", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_229 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_229", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_230 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_230", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_231 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_231", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_232 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_232", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_233 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_233", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_234 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_234", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_235 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_235", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_236 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_236", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_237 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_237", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_238 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_238", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_239 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_239", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_240 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_240", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_241 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_241", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_242 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_242", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_243 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_243", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_244 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_244", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_245 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_245", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_246 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_246", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_247 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_247", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_248 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_248", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_249 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_249", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_250 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_250", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_251 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_251", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_252 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_252", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_253 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_253", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_254 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_254", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_255 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_255", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_256 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_256", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_257 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_257", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_258 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_258", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_259 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_259", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_260 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_260", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_261 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_261", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_262 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_262", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_263 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_263", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_264 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_264", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_265 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_265", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_266 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_266", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_267 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_267", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_268 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_268", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_269 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_269", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_270 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_270", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_271 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_271", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_272 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_272", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_273 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_273", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_274 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_274", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_275 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_275", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_276 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_276", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_277 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_277", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_278 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_278", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_279 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_279", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_280 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_280", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_281 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_281", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_282 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_282", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_283 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_283", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_285 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_285", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_286 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_286", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_287 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_287", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_288 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_288", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_289 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_289", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_290 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_290", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_291 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_291", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_292 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_292", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_293 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_293", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_294 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_294", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_295 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_295", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_296 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_296", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_297 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_297", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_298 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_298", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_299 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_299", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_300 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_300", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_301 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_301", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_302 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_302", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_304 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_304", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_306 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_306", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_307 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_307", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_308 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_308", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_309 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_309", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_310 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_310", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_311 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_311", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_312 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_312", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_313 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_313", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_314 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_314", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_315 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_315", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_316 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_316", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_317 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_317", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_318 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_318", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_319 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_319", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_320 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_320", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_321 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_321", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_322 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_322", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_323 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_323", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_324 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_324", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_325 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_325", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_326 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_326", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_327 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_327", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_328 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_328", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_329 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_329", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_330 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_330", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_331 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_331", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_332 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_332", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_333 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_333", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_334 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_334", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_335 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_335", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_336 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_336", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_337 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_337", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_338 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_338", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_339 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_339", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_340 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_340", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_341 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_341", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_342 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_342", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_343 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_343", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_344 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_344", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_345 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_345", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_346 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_346", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_347 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_347", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_348 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_348", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_349 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_349", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_350 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_350", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_351 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_351", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_352 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_352", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_353 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_353", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_400 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_400", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_401 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_401", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_402 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_402", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_403 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_403", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_404 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_404", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_405 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_405", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_406 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_406", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_407 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_407", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_408 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_408", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_409 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_409", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_410 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_410", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_411 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_411", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_412 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_412", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_413 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_413", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_414 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_414", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_415 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_415", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_416 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_416", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_417 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_417", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_418 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_418", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_419 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_419", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_420 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_420", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_421 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_421", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_422 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_422", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_423 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_423", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_424 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_424", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_425 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_425", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_426 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_426", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_427 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_427", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_428 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_428", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_429 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_429", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_430 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_430", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_431 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_431", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_432 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_432", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_433 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_433", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_434 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_434", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_435 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_435", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_436 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_436", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_437 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_437", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_438 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_438", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_439 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_439", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_440 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_440", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_441 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_441", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_442 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_442", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_443 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_443", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_444 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_444", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_445 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_445", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_446 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_446", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_447 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_447", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_448 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_448", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_449 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_449", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_450 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_450", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_451 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_451", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_452 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_452", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_453 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_453", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_454 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_454", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_455 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_455", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_456 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_456", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_457 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_457", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_458 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_458", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_459 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_459", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_460 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_460", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_461 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_461", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_462 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_462", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_463 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_463", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_464 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_464", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_465 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_465", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_466 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_466", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_467 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_467", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_469 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_469", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_470 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_470", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_471 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_471", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_472 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_472", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_473 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_473", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_492 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_492", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_493 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_493", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_494 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_494", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_495 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_495", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_496 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_496", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_497 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_497", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_498 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_498", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_499 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_499", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_500 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_500", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_501 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_501", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_502 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_502", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_503 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_503", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_503_URL {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_503_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_504 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_504", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_504_URL {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_504_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_505 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_505", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_505_URL {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_505_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_506 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_506", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_506_URL {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_506_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_507 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_507", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_507_URL {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_507_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_508 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_508", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_508_URL {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_508_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_509 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_509", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_510 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_510", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_511 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_511", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_512 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_512", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_513 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_513", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_514 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_514", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_515 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_515", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_516 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_516", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_517 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_517", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_518 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_518", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_519 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_519", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_520 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_520", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_521 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_521", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_522 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_522", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_523 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_523", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_524 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_524", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_525 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_525", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_526 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_526", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_527 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_527", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_528 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_528", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_529 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_529", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_530 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_530", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_531 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_531", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_532 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_532", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_533 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_533", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_534 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_534", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_535 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_535", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_536 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_536", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_537 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_537", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_538 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_538", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_539 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_539", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_540 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_540", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_541 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_541", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_542 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_542", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_543 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_543", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_544 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_544", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_545 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_545", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_545_URL {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_545_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_546 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_546", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_547 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_547", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_548 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_548", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_549 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_549", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_550 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_550", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_551 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_551", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_552 {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_552", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_ANOTHER_CONSOLE_IS_REGISTERED_HEADER {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_ANOTHER_CONSOLE_IS_REGISTERED_HEADER", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_BackupAgentDisconnected {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_BackupAgentDisconnected", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_ERROR_HEADER {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_ERROR_HEADER", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_EXPIRED_BETA_HEADER {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_EXPIRED_BETA_HEADER", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_FAILED_AUTHENTICATION_HEADER {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_FAILED_AUTHENTICATION_HEADER", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_INCOMPATIBLE_VERSION_HEADER {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_INCOMPATIBLE_VERSION_HEADER", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_INVALID_SESSION_TOKEN_HEADER {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_INVALID_SESSION_TOKEN_HEADER", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_NETWORK_ERROR_HEADER {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_NETWORK_ERROR_HEADER", resourceCulture);
            }
        }
        
        public static string ALTERR_USERINTERFACESERVICE_NOT_INITIALIZED_HEADER {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_NOT_INITIALIZED_HEADER", resourceCulture);
            }
        }

        public static string ALTERR_USERINTERFACESERVICE_PROFILE_MIGRATION_REQUIRED
        {
            get { return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_PROFILE_MIGRATION_REQUIRED", resourceCulture); }
        }

        public static string ALTERR_USERINTERFACESERVICE_USER_NOT_ALLOWED_HEADER {
            get {
                return ResourceManager.GetString("ALTERR_USERINTERFACESERVICE_USER_NOT_ALLOWED_HEADER", resourceCulture);
            }
        }
        
        public static string ERR_USERINTERFACESERVICE_001 {
            get {
                return ResourceManager.GetString("ERR_USERINTERFACESERVICE_001", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
