namespace Lannoto.Contracts.Data.Database.Clauses
{
    /// <summary>
    /// Row paging for a query. Skip is null when no offset is given.
    /// </summary>
    public struct LimitClause
    {
        /// <summary>
        /// The amount of rows to Skip.
        /// </summary>
        public int? Skip;

        /// <summary>
        /// The amounf of rows to Take.
        /// </summary>
        public int Take;

        /// <summary>
        /// Take only, leaving Skip null so that no offset is applied.
        /// </summary>
        public LimitClause(int take)
        {
            Skip = null;
            Take = take;
        }

        public LimitClause(int skip, int take)
        {
            Skip = skip;
            Take = take;
        }
    }
}
