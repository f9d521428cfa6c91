/*
 * Extends the listed disk contract with a directory string; the base members serialize before this
 * one.
 */
using System.Runtime.Serialization;
namespace Lannoto.Services.UserInterface.Interface.Dto 
{
    [DataContract]
    public class OpenVirtualDiskBrief : ListVirtualDiskBrief
    {        
        [DataMember]
        public string Directory { get; set; }
    }
}
