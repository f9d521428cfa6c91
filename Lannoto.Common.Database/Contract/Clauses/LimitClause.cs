namespace Lannoto.Common.Database.Contract.Clauses
{
    /// <summary>
    /// Row paging: skip Skip rows, then return at most Take.
    /// </summary>
    public struct LimitClause
    {
        public int Skip;

        public int Take;

        public LimitClause(int skip, int take)
        {
            Skip = skip;
            Take = take;
        }
    }
}
