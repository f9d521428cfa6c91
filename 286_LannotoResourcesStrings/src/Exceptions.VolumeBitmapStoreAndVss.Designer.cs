namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_VOLUMEBITMAPSTORE_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_006 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_006", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_007 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_007", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_008 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_008", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_009 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_009", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_010 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_010", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORETRANSMITTER_001 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORETRANSMITTER_002 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORETRANSMITTER_003 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORETRANSMITTER_004 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORETRANSMITTER_005 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORETRANSMITTER_006 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_VSPHEREENVIRONMENTPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_VSPHEREENVIRONMENTPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VSPHEREENVIRONMENTPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSPHEREENVIRONMENTPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSPHEREENVIRONMENTPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSPHEREENVIRONMENTPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSPHEREENVIRONMENTPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSPHEREENVIRONMENTPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSPHEREENVIRONMENTPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSPHEREENVIRONMENTPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSPHEREENVIRONMENTPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSPHEREENVIRONMENTPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_001 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_002 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_026 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_026", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_028 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_028", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_028_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_028_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_028_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_028_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_035 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_035", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_035_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_035_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_035_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_035_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_035_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_035_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_035_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_035_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_035_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_035_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_133 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_133", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_133_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_133_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_133_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_133_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_133_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_133_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_133_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_133_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_133_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_133_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_134 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_134", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_134_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_134_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_134_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_134_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_134_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_134_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_134_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_134_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_134_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_134_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_167 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_167", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_167_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_167_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_167_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_167_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_167_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_167_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_167_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_167_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_167_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_167_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_168 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_168", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_168_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_168_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_168_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_168_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_168_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_168_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_168_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_168_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_232 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_232", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_232_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_232_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_232_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_232_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_232_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_232_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_232_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_232_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_232_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_232_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_233 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_233", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_233_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_233_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_233_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_233_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_233_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_233_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_233_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_233_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_233_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_233_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_3445 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_3445", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_3445_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_3445_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_3445_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_3445_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_3445_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_3445_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_3445_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_3445_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_3445_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_3445_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4102 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4102", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4102_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4102_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4102_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4102_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4102_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4102_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4102_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4102_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4102_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4102_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4103 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4103", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4103_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4103_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4103_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4103_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4103_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4103_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4103_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4103_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4103_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4103_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4104 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4104", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4104_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4104_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4104_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4104_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4104_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4104_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4104_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4104_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_4104_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_4104_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_458 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_458", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_458_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_458_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_458_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_458_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_458_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_458_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_458_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_458_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_458_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_458_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5011 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5011", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5011_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5011_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5012 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5012", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5012_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5012_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5013 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5013", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5013_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5013_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5014 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5014", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5014_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5014_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5015 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5015", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5015_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5015_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5016 {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5016", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5016_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSS_5016_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSS_5016_URL", resourceCulture);
            }
        }
    }
}
