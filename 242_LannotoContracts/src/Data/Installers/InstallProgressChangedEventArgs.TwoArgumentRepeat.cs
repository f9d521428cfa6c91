/*
 * Install progress event arguments that add activity, node and callback token strings, marked for
 * data contract serialization, to the base percentage and user state.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Installers
{
    [DataContract]
    public class InstallProgressChangedEventArgs : System.ComponentModel.ProgressChangedEventArgs
    {
        /// <summary>
        /// Both values go unchanged to the base class, and the three strings stay null until set.
        /// </summary>
        public InstallProgressChangedEventArgs(int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
        }

        [DataMember]
        public string Activity { get; set; }

        [DataMember]
        public string Node { get; set; }

        [DataMember]
        public string CallbackToken { get; set; }
    }

}
