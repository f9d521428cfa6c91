namespace CbFlt
{
    /// <summary>
    /// The native doubly linked list head (LIST_ENTRY) that CbFlt3.dll keeps the cached rules in.
    /// </summary>
    public unsafe struct _LIST_ENTRY
    {
        public _LIST_ENTRY* Flink;
        public _LIST_ENTRY* Blink;
    }
}
