namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// A store object's id as the browser knows it: a number of its own, its mailbox's (RootId,
    /// equal to Id for the mailbox) and its parent's, with the Exchange id it stands for.
    /// </summary>
    public class ObjId
    {
        private ObjId parent;

        public ulong Id { get; set; }
        public ulong RootId { get; set; }
        public string EWSid { get; set; }

        /// <summary>
        /// Created on first use, so a new id's parent can be filled in place.
        /// </summary>
        public ObjId Parent
        {
            get { return parent ?? (parent = new ObjId()); }
            set { parent = value; }
        }
    }
}
