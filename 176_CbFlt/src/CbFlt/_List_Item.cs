namespace CbFlt
{
    /// <summary>
    /// One rule of a native rule list, as CbFltNewFileAccessRule builds it: its link in the list,
    /// then the values the rule was made from.
    /// </summary>
    public unsafe struct _List_Item
    {
        public _LIST_ENTRY ListEntry;
        public char* Mask;
        public sbyte* EaName;
        public uint AccessFlag;
        public uint CallbackFlag;
        public uint DisabledFlag;
        public int RuleClass;
    }
}
