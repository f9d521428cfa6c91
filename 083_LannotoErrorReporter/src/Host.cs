/*
 * Mutable host record with public fields; Domain, Username and Password start empty, the other
 * strings null.
 */
namespace Lannoto.ErrorReporter
{
    public class Host
    {
        public string ID;
        public string Name;
        public string Label;
        public string Address;
        public bool Selected;
        public string Domain = "";
        public string Username = "";
        public string Password = "";

        public Host() {}
    }
}
