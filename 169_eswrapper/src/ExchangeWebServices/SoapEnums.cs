#pragma warning disable 1591

namespace eswrapper.ExchangeWebServices {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.1009")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/exchange/services/2006/types")]
    public enum UserConfigurationDictionaryObjectTypesType {
        
        /// <remarks/>
        DateTime,
        
        /// <remarks/>
        Boolean,
        
        /// <remarks/>
        Byte,
        
        /// <remarks/>
        String,
        
        /// <remarks/>
        Integer32,
        
        /// <remarks/>
        UnsignedInteger32,
        
        /// <remarks/>
        Integer64,
        
        /// <remarks/>
        UnsignedInteger64,
        
        /// <remarks/>
        StringArray,
        
        /// <remarks/>
        ByteArray,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.1009")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/exchange/services/2006/types")]
    [System.FlagsAttribute()]
    public enum UserConfigurationPropertyType {
        
        /// <remarks/>
        Id = 1,
        
        /// <remarks/>
        Dictionary = 2,
        
        /// <remarks/>
        XmlData = 4,
        
        /// <remarks/>
        BinaryData = 8,
        
        /// <remarks/>
        All = 16,
    }
}

#pragma warning restore 1591
