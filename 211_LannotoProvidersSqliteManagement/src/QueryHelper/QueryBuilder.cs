using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.SqliteManagement.QueryHelper.Clauses;

namespace Lannoto.Providers.SqliteManagement.QueryHelper
{
    /// <summary>
    /// QueryBuilder
    /// </summary>
    public class QueryBuilder : IQueryBuilder
    {
        /// <summary>
        /// Returns the type of query, read or update
        /// </summary>
        public QueryType QueryType { set; get; }
        /// <summary>
        /// Overrides the *
        /// </summary>
        private readonly List<string> _selectedColumns = new List<string>();
        /// <summary>
        /// List of tables to select from without the need for a join command
        /// </summary>
        private readonly List<string> _selectedTables = new List<string>();
        /// <summary>
        /// TRUE if this is a SELECT in form of SELECT DISTINCT
        /// </summary>
        public bool Distinct { set; get; }
        /// <summary>
        /// In case of INSERT queries, this flag indicates whether the application wants to return the result id
        /// </summary>
        public bool ReturnIdentity { set; get; }

        /// <summary>
        /// List of field and values to modify
        /// </summary>
        public Dictionary<string, object> Updates { set; get; }
        /// <summary>
        /// List of field and values to insert
        /// </summary>
        public Dictionary<string, object> Inserts { set; get; }
        /// <summary>
        /// Chain of joins to be executed
        /// </summary>
        private readonly List<JoinClause> _joins = new List<JoinClause>();
        /// <summary>
        /// Generates the WHERE statement
        /// </summary>
        public WhereStatement Where { get; set; }  
        /// <summary>
        /// Generates the HAVING statement
        /// </summary>
        public WhereStatement Having { get; set; }
        /// <summary>
        /// Alias of the WHERE statement
        /// </summary>
        internal WhereStatement WhereStatement
        {
            // Assigning this replaces the whole Where statement, so clauses already added through
            // AddWhere are dropped, not merged.
            set { Where = value; }
            get { return Where; }
        }
        /// <summary>
        /// Number of records to return
        /// </summary>
        public int LimitRecords 
        {
            // Setting a plain record count clears any Skip, so assigning this after LimitClause
            // loses the paging offset; set LimitClause last when paging.
            set
            {
                _limitClause.Skip = null;
                _limitClause.Take = value;
            }
            // BuildSelect emits LIMIT only when this is above zero, so zero or a negative count
            // means no limit rather than no rows.
            get { return _limitClause.Take; }
        }
        /// <summary>
        /// Limit clause
        /// </summary>
        public LimitClause LimitClause
        {
            // Replaces the clause object itself; null here makes LimitRecords and BuildSelect
            // throw when they read Take.
            set { _limitClause = value; }
            get { return _limitClause; }
        }
        /// <summary>
        /// Limits records with LIMIT clause
        /// </summary>
        private LimitClause _limitClause = new LimitClause(0);

        /// <summary>
        /// Order by criteria
        /// </summary>
        private readonly List<OrderByClause> _orderByStatement = new List<OrderByClause>();
        /// <summary>
        /// Group by criteria
        /// </summary>
        private readonly List<GroupByClause> _groupByClauses = new List<GroupByClause>();

        /// <summary>
        /// Constructor
        /// </summary>
        public QueryBuilder()
        {
            // Both statements exist from the start so the builders can read ClauseLevels without
            // null checks; assigning null to Where or Having later makes building throw.
            Having = new WhereStatement();
            Where = new WhereStatement();

            // Never null by default; BuildUpdate and the insert builders check Count to reject an
            // empty dictionary.
            Inserts = new Dictionary<string, object>();
            Updates = new Dictionary<string, object>();
        }
        /// <summary>
        /// Select fields
        /// </summary>
        public List<string> SelectedColumns
        {
            get
            {
                // The "*" list is a fresh copy, so adding to the returned list selects nothing;
                // BuildSelect reads the private list directly.
                if (_selectedColumns.Count <= 0)
                {
                    return new List<string>(new[] { "*" });
                }

                return _selectedColumns;
            }
        }
        /// <summary>
        /// SelectedTables
        /// </summary>
        public List<string> SelectedTables
        {
            get
            {
                // Unlike SelectedColumns, this returns the live backing list, so callers can add
                // tables to it directly.
                return _selectedTables;
            }
        }

        /// <summary>
        /// Erases the selected columns or does a select *
        /// </summary>
        public void SelectAllColumns()
        {
            // With no columns listed, BuildSelect emits "*".
            _selectedColumns.Clear();
        }

        /// <summary>
        /// Select the count(1)
        /// </summary>
        public void SelectCount()
        {
            // Goes through SelectColumn, so any columns chosen earlier are discarded.
            SelectColumn("count(1)");
        }

        /// <summary>
        /// Selects a specific column
        /// </summary>
        /// <param name="column"></param>
        public void SelectColumn(string column)
        {
            // Each call replaces the selection instead of appending; use SelectColumns to choose
            // several at once.
            _selectedColumns.Clear();
            _selectedColumns.Add(column);
        }

        /// <summary>
        /// Selects multiple columns to query
        /// </summary>
        public void SelectColumns(params string[] columns)
        {
            // Replaces the previous selection; calling with no arguments leaves the list empty,
            // which builds "SELECT *".
            _selectedColumns.Clear();
            foreach (var column in columns)
            {
                _selectedColumns.Add(column);
            }
        }

        /// <summary>
        /// Select from a table
        /// </summary>
        /// <param name="table"></param>
        public void SelectFromTable(string table)
        {
            // Replaces earlier tables; BuildSelect and BuildDelete would otherwise list every
            // remaining table after FROM.
            _selectedTables.Clear();
            _selectedTables.Add(table);
        }
        /// <summary>
        /// Select from a tables
        /// </summary>
        public void SelectFromTables(params string[] tables)
        {
            // Calling with no arguments clears the list, and BuildSelect then emits no FROM clause
            // at all.
            _selectedTables.Clear();
            foreach (var table in tables)
            {
                _selectedTables.Add(table);
            }
        }
        /// <summary>
        /// Adds a join command to the chain of joins to be executed
        /// </summary>
        public void AddJoin(JoinClause newJoin)
        {
            // Joins are emitted in the order added, after the FROM list.
            _joins.Add(newJoin);
        }

        /// <summary>
        /// Adds a join command to the chain of joins to be executed
        /// </summary>
        public void AddJoin(JoinType join, 
            string toTableName, 
            string toColumnName,
            Comparison @operator,
            string fromTableName, 
            string fromColumnName, 
            ComparisonMode caseSensitivity)
        {
            var newJoin = new JoinClause(join, toTableName, toColumnName, @operator, fromTableName, fromColumnName,
                caseSensitivity);
            _joins.Add(newJoin);
        }
        
        /// <summary>
        /// Adds a clause to the WHERE statement on level 1 
        /// regardless of the parenthesis level
        /// </summary>
        /// <param name="clause"></param>
        public void AddWhere(WhereClause clause)
        {
            AddWhere(clause, 1);
        }
        /// <summary>
        /// Adds a clause to the WHERE statement where the level 
        /// identifies whether there are subconditions
        /// </summary>
        public void AddWhere(WhereClause clause, int level)
        {
            Where.Add(clause, level);
        }

        /// <summary>
        /// Adds a level
        /// </summary>
        /// <param name="level"></param>
        /// <param name="levelLogicOperator"></param>
        public void AddWhereLevel(int level, LogicOperator levelLogicOperator)
        {
            Where.AddLevel(level, levelLogicOperator);
        }

        /// <summary>
        /// Adds a clause to the WHERE statement level 1
        /// </summary>
        /// <param name="field"></param>
        /// <param name="operator"></param>
        /// <param name="compareValue"></param>
        /// <param name="nextLogicOperator"></param>
        /// <param name="caseSensitivity"></param>
        public WhereClause AddWhere(string field, 
            Comparison @operator, 
            object compareValue,
            ComparisonMode caseSensitivity = ComparisonMode.SqliteDefault,
            LogicOperator nextLogicOperator = LogicOperator.And)
        {
            return AddWhere(field, @operator, compareValue, 1, caseSensitivity, nextLogicOperator);
        }

        /// <summary>
        /// Adds a clause to the WHERE statement level 1
        /// </summary>
        public WhereClause AddWhere(FieldProperty field, 
            Comparison @operator, 
            object compareValue,
            LogicOperator nextLogicOperator = LogicOperator.And)
        {
            // Takes the name and the case mode from the same FieldProperty, so they cannot be
            // passed mismatched.
            return AddWhere(field.FullName, @operator, compareValue, 1, field.CaseSensitivity, nextLogicOperator);
        }

        /// <summary>
        /// Adds a clause to the WHERE statement level 1 comparing against a literal that will not get parsed
        /// </summary>
        public WhereClause AddWhereQuery(string field,
            Comparison @operator,
            string compareValue,
            ComparisonMode caseSensitivity,
            LogicOperator nextLogicOperator = LogicOperator.And)
        {
            // Wrapping the text in SqlLiteral keeps it as raw SQL instead of a string value, e.g.
            // "Files.Size" compares against that column, not the text.
            return AddWhere(field, @operator, new SqlLiteral(compareValue), 1, caseSensitivity, nextLogicOperator);
        }

        /// <summary>
        /// Adds a clause to the WHERE statement level 1
        /// Uses an enumeration as field identifier 
        /// </summary>
        public WhereClause AddWhere(Enum field, 
            Comparison @operator, 
            object compareValue,
            ComparisonMode caseSensitivity)
        {
            // The enum member name becomes the column name, so renaming the member changes the
            // generated SQL; the next operator defaults to AND.
            return AddWhere(field.ToString(), @operator, compareValue, 1, caseSensitivity);
        }
        /// <summary>
        /// Adds a clause to the WHERE statement where the level 
        /// identifies whether there are subconditions
        /// </summary>
        /// <param name="field"></param>
        /// <param name="operator"></param>
        /// <param name="compareValue"></param>
        /// <param name="level"></param>
        /// <param name="caseSensitivity"></param>
        /// <param name="nextLogicOperator"></param>
        public WhereClause AddWhere(string field,
            Comparison @operator,
            object compareValue,
            int level,
            ComparisonMode caseSensitivity,
            LogicOperator nextLogicOperator = LogicOperator.And)
        {
            var clause = new WhereClause(field, @operator, compareValue, caseSensitivity, nextLogicOperator, false);
            Where.Add(clause, level);

            return clause;
        }

        /// <summary>
        /// Adds a clause to the WHERE statement level 1
        /// </summary>
        public WhereClause AddWhere(string field,
            Comparison @operator,
            ColumnProperty compareValue,
            ComparisonMode caseSensitivity,
            LogicOperator nextLogicOperator = LogicOperator.And)
        {
            // C# overload resolution picks this one over the object overload only when the
            // argument's static type is ColumnProperty.
            return AddWhere(field, @operator, compareValue, 1, caseSensitivity, nextLogicOperator);
        }

        /// <summary>
        /// Adds a clause to the WHERE statement level 1
        /// Uses a column property to get the compareValue 
        /// </summary>
        public WhereClause AddWhere(Enum field, 
            Comparison @operator,
            ColumnProperty compareValue,
            ComparisonMode caseSensitivity)
        {
            return AddWhere(field.ToString(), @operator, compareValue, 1, caseSensitivity);
        }
        /// <summary>
        /// Adds a clause to the WHERE statement where the level 
        /// identifies whether there are subconditions
        /// </summary>
        /// <param name="field"></param>
        /// <param name="operator"></param>
        /// <param name="compareValue"></param>
        /// <param name="level"></param>
        /// <param name="caseSensitivity"></param>
        /// <param name="nextLogicOperator"></param>
        public WhereClause AddWhere(string field,
            Comparison @operator,
            ColumnProperty compareValue,
            int level,
            ComparisonMode caseSensitivity,
            LogicOperator nextLogicOperator = LogicOperator.And)
        {
            var clause = new WhereClause(field, @operator, compareValue, caseSensitivity, nextLogicOperator, false);
            Where.Add(clause, level);

            return clause;
        }
        /// <summary>
        /// Adds an OrderByClause
        /// </summary>
        public void AddOrderBy(OrderByClause clause)
        {
            // Clauses are emitted in the order added, so the first one is the primary sort key.
            _orderByStatement.Add(clause);
        }
        /// <summary>
        /// Adds an Order By statement
        /// </summary>
        public void AddOrderBy(Enum field, Sorting order, ComparisonMode comparisonMode = ComparisonMode.SqliteDefault)
        {
            // The enum member name is used as the column name.
            AddOrderBy(field.ToString(), order, comparisonMode);
        }
        /// <summary>
        /// Adds an Order By statement
        /// </summary>
        public void AddOrderBy(string field, Sorting order, ComparisonMode comparisonMode = ComparisonMode.SqliteDefault)
        {
            var clause = new OrderByClause(field, order, comparisonMode);
            _orderByStatement.Add(clause);
        }
        /// <summary>
        /// Convenience wrapper for additional group by clauses
        /// </summary>
        public void GroupBy(params GroupByClause[] columns)
        {
            // Appends rather than replaces, so repeated calls accumulate; duplicates are not
            // removed.
            foreach (var column in columns)
            {
                _groupByClauses.Add(column);
            }
        }
        /// <summary>
        /// Having adds a condition when performing GROUP BY
        /// </summary>
        public void AddHaving(WhereClause clause)
        {
            // At build time HAVING needs at least one GROUP BY clause, otherwise BuildSelect
            // throws ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002.
            AddHaving(clause, 1);
        }
        /// <summary>
        /// Having adds a condition when performing GROUP BY
        /// </summary>
        public void AddHaving(WhereClause clause, int level)
        {
            Having.Add(clause, level);
        }
        /// <summary>
        /// Parses a date into a format
        /// </summary>
        public string BuildFormattedDateField(string field, DateFormat dateFormat, string alias = null)
        {
            // Without an alias the result keeps the field's name, e.g. field Created gives
            // "strftime('%d-%m-%Y', Created) AS Created".
            if (string.IsNullOrEmpty(alias))
            {
                alias = field;
            }

            // Only the day-month-year format is handled; every other DateFormat value throws
            // ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005.
            if (dateFormat == DateFormat.DayMonthYearDigits)
                return string.Format("strftime('%d-%m-%Y', {0}) AS {1}", field, alias);

            throw new Exception("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005");
        }
        /// <summary>
        /// Builds an aggregation of a field
        /// </summary>
        public string BuildAggregation(string field, AggregationType aggregationType, string alias = null)
        {
            // Without an alias the column keeps the field name, e.g. ("Size", Sum) gives
            // "SUM(Size) AS Size"; the text is only returned, so pass it to SelectColumns to use
            // it.
            if (string.IsNullOrEmpty(alias))
            {
                alias = field;
            }

            switch (aggregationType)
            {
                case AggregationType.Sum:
                    return "SUM(" + field + ") AS " + alias;
                case AggregationType.Count:
                    return "COUNT(" + field + ") AS " + alias;
                case AggregationType.Average:
                    return "AVG(" + field + ") AS " + alias;
                case AggregationType.Max:
                    return "MAX(" + field + ") AS " + alias;
                case AggregationType.Min:
                    return "MIN(" + field + ") AS " + alias;
                // SQLite's TOTAL always returns a floating-point value and gives 0.0 where SUM
                // gives NULL when there are no non-null values.
                case AggregationType.Total:
                    return "TOTAL(" + field + ") AS " + alias;
                // Values are joined with '|', so a value that itself contains '|' cannot be split
                // back unambiguously.
                case AggregationType.GroupConcat:
                    return "GROUP_CONCAT(" + field + ", '|') AS " + alias;
            }

            // Any aggregation type not listed above lands here.
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Returns a literal that will not get parsed
        /// </summary>
        public object BuildField(string value)
        {
            // Typed as object so the result can go straight in as a compare value or an insert or
            // update value.
            return new SqlLiteral(value);
        }
        
        /// <summary>
        /// Having adds a condition when performing GROUP BY
        /// </summary>
        public WhereClause AddHaving(string field,
            Comparison @operator,
            object compareValue,
            ComparisonMode comparisonMode,
            LogicOperator nextLogicOperator = LogicOperator.And)
        {
            return AddHaving(field, @operator, compareValue, 1, comparisonMode, nextLogicOperator);
        }

        /// <summary>
        /// Having adds a condition when performing GROUP BY
        /// </summary>
        public WhereClause AddHaving(Enum field,
            Comparison @operator, 
            object compareValue, 
            ComparisonMode comparisonMode)
        {
            return AddHaving(field.ToString(), @operator, compareValue, 1, comparisonMode);
        }

        /// <summary>
        /// Having adds a condition when performing GROUP BY
        /// </summary>
        public WhereClause AddHaving(string field,
            Comparison @operator, 
            object compareValue,
            int level, 
            ComparisonMode comparisonMode,
            LogicOperator nextLogicOperator = LogicOperator.And)
        {
            var clause = new WhereClause(field, @operator, compareValue, comparisonMode, nextLogicOperator, false);
            Having.Add(clause, level);

            return clause;
        }
        /// <summary>
        /// Builds the query
        /// </summary>
        public string BuildQuery([CallerMemberName] string callerMemberName = "")
        {
            // Insert and InsertOrIgnore share BuildInsert, which reads QueryType again to choose the
            // verb.
            switch (QueryType)
            {
                case QueryType.Select:
                    return BuildSelect();
                case QueryType.Update:
                    return BuildUpdate();
                case QueryType.Insert:
                case QueryType.InsertOrIgnore:
                    return BuildInsert();
                case QueryType.InsertOrReplace:
                    return BuildInsertReplace();
                case QueryType.Delete:
                    return BuildDelete();

            }

            // Reached for any QueryType value not handled above.
            throw new Exception("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001");
        }
        /// <summary>
        /// Builds a basic select query
        /// </summary>
        /// <returns></returns>
        private string BuildSelect()
        {
            // Clauses are appended in SQL grammar order (columns, FROM, joins, WHERE, GROUP BY,
            // HAVING, ORDER BY, LIMIT); reordering these steps produces invalid SQL.
            var query = "SELECT ";

            if (Distinct)
                query += "DISTINCT ";

            //selected columns
            if (_selectedColumns.Count == 0)
            {
                query += "*";
            }
            else
            {
                // Each name gets a trailing comma and the last one is trimmed, e.g. [Id, Name]
                // gives "SELECT Id,Name ".
                query = _selectedColumns.Aggregate(query, (current, columnName) => current + (columnName + ","));
                query = query.TrimEnd(new[] { ',' });
                query += " ";
            }

            //selected tables
            if (_selectedTables.Count > 0)
            {
                //from table
                query += " FROM ";
                // Several tables are comma-separated, e.g. "FROM Files,Folders ".
                query = _selectedTables.Aggregate(query, (current, tableName) => current + (tableName + ","));
                query = query.TrimEnd(new[] { ',' });
                query += " ";
            }

            //joins
            if (_joins.Count > 0)
            {
                foreach (var join in _joins)
                {
                    var innerJoinString = "";
                    switch (join.JoinType)
                    {
                        case JoinType.InnerJoin:
                            innerJoinString = "INNER JOIN";
                            break;
                        case JoinType.OuterJoin:
                            innerJoinString = "OUTER JOIN";
                            break;
                        case JoinType.LeftJoin:
                            innerJoinString = "LEFT JOIN";
                            break;
                        case JoinType.RightJoin:
                            innerJoinString = "RIGHT JOIN";
                            break;
                        // A Custom entry adds just its FromTable name with no ON condition, and
                        // continue skips building the condition.
                        case JoinType.Custom:
                            query += " " + join.FromTable + " ";
                            continue;
                    }

                    // ToTable is the table being joined; the condition puts FromTable.FromColumn
                    // on the left and ToTable.ToColumn on the right.
                    innerJoinString = innerJoinString + " " + join.ToTable + " ON ";

                    // The right-hand column reference is wrapped in SqlLiteral so it goes in as
                    // SQL rather than as a quoted value.
                    innerJoinString += WhereStatement.CreateComparisonClause(join.FromTable + "." + join.FromColumn,
                            join.ComparisonOperator, new SqlLiteral(join.ToTable + "." + join.ToColumn),
                            join.CaseSensitivity);

                    // Sub-joins extend the same ON condition, and each one's operator is written
                    // before its own comparison.
                    foreach (var subJoin in join.SubJoinClauses)
                    {

                        switch (subJoin.LogicOperator)
                        {
                            case LogicOperator.And:
                                innerJoinString += " AND ";
                                break;
                            case LogicOperator.AndNot:
                                innerJoinString += " AND NOT ";
                                break;
                            case LogicOperator.Or:
                                innerJoinString += " OR ";
                                break;
                        }

                        innerJoinString += WhereStatement.CreateComparisonClause(subJoin.FromTable + "." + subJoin.FromColumn,
                            subJoin.ComparisonOperator, new SqlLiteral(subJoin.ToTable + "." + subJoin.ToColumn),
                            subJoin.CaseSensitivity);
                    }

                    // Join filters are always joined with AND inside ON, so for a LEFT JOIN they
                    // limit which right-hand rows match instead of removing left-hand rows as
                    // WHERE would.
                    foreach (var subJoin in join.WhereClauses)
                    {
                        innerJoinString += " AND ";
                        innerJoinString += WhereStatement.CreateComparisonClause(subJoin.FieldName,
                            subJoin.ComparisonOperator, subJoin.Value, subJoin.CaseSensitivity);
                    }



                    query += innerJoinString + " ";
                }
            }
            //WHERE clause
            if (Where.ClauseLevels > 0)
                query += " WHERE " + Where.BuildWhereStatement();

            //group by
            if (_groupByClauses.Count > 0)
            {
                query += " GROUP BY ";
                // CUSTOMNOCASE is not built into SQLite; it must be registered on the connection,
                // or SQLite fails with no such collation sequence.
                query = _groupByClauses.Aggregate(query, (current, clause) => current + (clause.FieldName + (clause.ComparisonMode == ComparisonMode.OrdinalIgnoreCase ? " COLLATE CUSTOMNOCASE" : "") + ","));
                query = query.TrimEnd(new[] { ',' });
                query += " ";
            }

            //having still group by
            if (Having.ClauseLevels > 0)
            {
                // HAVING is accepted only together with GROUP BY.
                if (_groupByClauses.Count == 0)
                    throw new Exception("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002");

                // Built by the same WhereStatement logic as WHERE, so levels and operators behave
                // the same way.
                query += " HAVING " + Having.BuildWhereStatement();
            }
            //order by clause
            if (_orderByStatement.Count > 0)
            {
                /*
                 ORDER BY clause [ COLLATE collation ] [ ASC | DESC ]
                 */
                query += " ORDER BY ";

                foreach (var clause in _orderByStatement)
                {
                    var orderBy = "";
                    switch (clause.SortOrder)
                    {
                        case Sorting.Ascending:
                            // The collation goes before ASC or DESC, as SQLite's ORDER BY grammar
                            // requires.
                            orderBy = clause.FieldName + (clause.ComparisonMode == ComparisonMode.OrdinalIgnoreCase ? " COLLATE CUSTOMNOCASE" : "") + " ASC";
                            break;
                        case Sorting.Descending:
                            orderBy = clause.FieldName + (clause.ComparisonMode == ComparisonMode.OrdinalIgnoreCase ? " COLLATE CUSTOMNOCASE" : "") + " DESC";
                            break;
                    }

                    query += orderBy + ",";
                }

                query = query.TrimEnd(new[] { ',' });
                query += " ";
            }

            //limit clause
            if (_limitClause.Take > 0)
            {
                query += "LIMIT ";
                // SQLite's "LIMIT offset, count" form puts the skip first: Skip 20 with Take 10
                // gives "LIMIT 20, 10", rows 21 to 30.
                if (_limitClause.Skip != null && _limitClause.Skip > 0)
                {
                    query += _limitClause.Skip + ", ";
                }
                query += _limitClause.Take;
                query += " ";
            }

            return query;
        }
        /// <summary>
        /// Builds an update statement
        /// </summary>
        /// <returns></returns>
        private string BuildUpdate()
        {
            // The table name is written only when exactly one table is selected; with zero or
            // several tables it is left out.
            var query = "UPDATE ";

            if (_selectedTables.Count == 1)
                query += " " + _selectedTables[0] + " ";

            //joins
            if (_joins.Count > 0)
            {
                // Only each join's main ON condition is written here; SubJoinClauses and join
                // WhereClauses are used only by BuildSelect.
                foreach (var join in _joins)
                {
                    var innerJoinString = "";
                    switch (join.JoinType)
                    {
                        case JoinType.InnerJoin:
                            innerJoinString = "INNER JOIN";
                            break;
                        case JoinType.OuterJoin:
                            innerJoinString = "OUTER JOIN";
                            break;
                        case JoinType.LeftJoin:
                            innerJoinString = "LEFT JOIN";
                            break;
                        case JoinType.RightJoin:
                            innerJoinString = "RIGHT JOIN";
                            break;
                    }

                    innerJoinString = innerJoinString + " " + join.ToTable + " ON ";
                    innerJoinString += WhereStatement.CreateComparisonClause(join.FromTable + "." + join.FromColumn,
                        join.ComparisonOperator, new SqlLiteral(join.ToTable + "." + join.ToColumn), join.CaseSensitivity);

                    query += innerJoinString + " ";
                }
            }

            // Checked before SET is written, so an empty update never produces SQL.
            if (Updates.Count == 0)
                throw new Exception("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003");

            query += " SET ";
            // Each value is formatted by FormatSqlValue, the same as WHERE compare values, so a
            // SqlLiteral goes in as raw SQL; dictionary keys keep each column to one assignment.
            query = Updates.Aggregate(query, (current, update) => current + (update.Key + " = " + WhereStatement.FormatSqlValue(update.Value) + ","));
            query = query.TrimEnd(new[] { ',' });
            query += " ";

            //WHERE clause
            if (Where.ClauseLevels > 0)
                query += " WHERE " + Where.BuildWhereStatement();

            // With no WHERE levels the statement has no filter and updates every row.
            return query;
        }
        /// <summary>
        /// Builds an insert query
        /// </summary>
        /// <returns></returns>
        private string BuildInsert()
        {
            // With OR IGNORE, SQLite skips a row that would break a constraint instead of failing
            // the statement.
            var query = QueryType == QueryType.InsertOrIgnore ? "INSERT OR IGNORE INTO " : "INSERT INTO ";

            if (_selectedTables.Count == 1)
                query += " " + _selectedTables[0] + " ";


            // Checked before any column list is written, so an insert with no values never
            // produces SQL.
            if (Inserts.Count == 0)
                throw new Exception("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004");

            query += "(";
            // Dictionary Keys and Values enumerate in matching order while it is unchanged, which
            // keeps each value aligned with its column.
            query = Inserts.Keys.Aggregate(query, (current, column) => current + (column + ","));
            query = query.TrimEnd(new[] { ',' });

            query += ") VALUES (";
            query = Inserts.Values.Aggregate(query, (current, value) => current + (WhereStatement.FormatSqlValue(value) + ","));
            query = query.TrimEnd(new[] { ',' });
            
            query += ")";

            //add identity
            if(ReturnIdentity)
            {
                // Adds a second statement so the command returns the new row's rowid; it is
                // tracked per connection, and if OR IGNORE skips the row it is the connection's
                // previous insert.
                query += "; select last_insert_rowid();";
            }

            return query;
        }

        /// <summary>
        /// Builds an insert or replace query
        /// </summary>
        private string BuildInsertReplace()
        {
            // On a conflict SQLite deletes the existing row and inserts this one, so unlisted
            // columns take their defaults and the row can get a new rowid.
            var query = "INSERT OR REPLACE INTO ";

            if (_selectedTables.Count == 1)
                query += " " + _selectedTables[0] + " ";


            if (Inserts.Count == 0)
                throw new Exception("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004");

            query += "(";
            // Keys and Values enumerate in matching order, which keeps each value aligned with its
            // column.
            query = Inserts.Keys.Aggregate(query, (current, column) => current + (column + ","));
            query = query.TrimEnd(new[] { ',' });

            query += ") VALUES (";
            query = Inserts.Values.Aggregate(query, (current, value) => current + (WhereStatement.FormatSqlValue(value) + ","));
            query = query.TrimEnd(new[] { ',' });

            query += ")";

            //add identity
            if (ReturnIdentity)
            {
                query += "; select last_insert_rowid();";
            }

            return query;
        }

        /// <summary>
        /// Builds a delete query
        /// </summary>
        /// <returns></returns>
        private string BuildDelete()
        {
            var query = "DELETE ";

            if (_selectedTables.Count > 0)
            {
                //from table
                query += " FROM ";
                query = _selectedTables.Aggregate(query, (current, tableName) => current + (tableName + ","));
                query = query.TrimEnd(new[] { ',' });
                query += " ";
            }

            //joins
            if (_joins.Count > 0)
            {
                // As in BuildUpdate, only each join's main ON condition is written here.
                foreach (var join in _joins)
                {
                    var innerJoinString = "";
                    switch (join.JoinType)
                    {
                        case JoinType.InnerJoin:
                            innerJoinString = "INNER JOIN";
                            break;
                        case JoinType.OuterJoin:
                            innerJoinString = "OUTER JOIN";
                            break;
                        case JoinType.LeftJoin:
                            innerJoinString = "LEFT JOIN";
                            break;
                        case JoinType.RightJoin:
                            innerJoinString = "RIGHT JOIN";
                            break;
                    }

                    innerJoinString = innerJoinString + " " + join.ToTable + " ON ";
                     
                    innerJoinString += WhereStatement.CreateComparisonClause(join.FromTable + "." + join.FromColumn,
                        join.ComparisonOperator, new SqlLiteral(join.ToTable + "." + join.ToColumn), join.CaseSensitivity);

                    query += innerJoinString + " ";
                }
            }
            
            //WHERE clause
            if (Where.ClauseLevels > 0)
                query += " WHERE " + Where.BuildWhereStatement();

            // With no WHERE levels the statement has no filter and deletes every row.
            return query;
        }
    }
}
