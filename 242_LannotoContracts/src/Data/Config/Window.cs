/*
 * Stores a window's width, height and minimized state, with IsMinimized held as an int rather than
 * a bool.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class Window
    {
        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int Height { get; set; }

        [DataMember]
        public int IsMinimized { get; set; }
    }
}
