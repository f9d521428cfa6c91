namespace Lannoto.Providers.SqliteManagement.QueryHelper
{
    /// <summary>
    /// SqlLiteral
    /// </summary>
    public class SqlLiteral
    {
        /// <summary>
        /// Literal value 
        /// </summary>
        public string Value { set; get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public SqlLiteral(string value)
        {
            // Stored unchanged; its type, not its text, marks it as raw SQL.
            Value = value;
        }
    }
}
