/*
 * Progress event for an install. It adds the activity, node and callback token to the standard
 * percentage and user state.
 */
namespace Lannoto.Contracts.Data.Installers
{
    using System.ComponentModel;
    using System.Runtime.Serialization;

    [DataContract]
    public class InstallProgressChangedEventArgs : ProgressChangedEventArgs
    {
        [DataMember]
        public string Activity { get; set; }

        [DataMember]
        public string Node { get; set; }

        [DataMember]
        public string CallbackToken { get; set; }


        /// <summary>
        /// The percentage and user state are stored by the ProgressChangedEventArgs base. Only the
        /// three members declared here carry DataMember.
        /// </summary>
        public InstallProgressChangedEventArgs(int progressPercentage, string activity, string node, string callbackToken, object userState) : base(progressPercentage, userState)
        {
            this.Activity = activity;
            Node = node;
            CallbackToken = callbackToken;
        }
    }
}
