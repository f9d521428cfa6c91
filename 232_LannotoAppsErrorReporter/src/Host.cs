/*
 * Plain data holder for one host's identity, address, selection flag and credentials.
 */
namespace Lannoto.Apps.ErrorReporter
{
    public class Host
    {
        public string ID;
        public string Name;
        public string Label;
        public string Address;
        public bool Selected;
        /// <summary>
        /// Domain, Username and Password start empty, while the other strings start null.
        /// </summary>
        public string Domain = "";
        public string Username = "";
        public string Password = "";
    }
}
