/*
 * Plain mutable holder for one physical disk's descriptive text. Each of its eleven string
 * properties reads and writes its own private field with no validation, so every value is null
 * until assigned, and the parameterless constructor sets nothing.
 */
using System;

namespace Lannoto.ErrorReporter
{
    public class HardDrive
    {
        #region "Fields"
        /// <summary>
        /// The Interface property is backed by iface because interface is a reserved word in C#.
        /// All fields are strings, so numeric values such as Capacity are kept as text.
        /// </summary>
        private string model, type, deviceid, iface, signature, capacity, pname, pserial, pmodel, ptype, tag;
        #endregion
        
        public string Model
        {
            get {return model;}
            set {model = value;}
        }
        
        public string Type
        {
            get {return type;}
            set {type = value;}
        }
        
        public string DeviceID
        {
            get {return deviceid;}
            set {deviceid = value;}
        }
        
        public string Interface
        {
            get {return iface;}
            set {iface = value;}
        }

        public string Signature
        {
            get { return signature; }
            set { signature = value; }
        }
        
        public string Capacity
        {
            get {return capacity;}
            set {capacity = value;}
        }
        
        public string PName
        {
            get {return pname;}
            set {pname = value;}
        }
        
        public string PSerial
        {
            get {return pserial;}
            set {pserial = value;}
        }

        public string PModel
        {
            get { return pmodel; }
            set { pmodel = value; }
        }

        public string PType
        {
            get { return ptype; }
            set { ptype = value; }
        }

        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        public HardDrive() {}
    }
}
