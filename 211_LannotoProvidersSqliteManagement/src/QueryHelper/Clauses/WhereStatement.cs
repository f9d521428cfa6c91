/*
 * Holds a WHERE condition as numbered levels, each a list of WhereClause items, and renders it as
 * SQL text. Inside a level, clauses are joined by each clause's own LogicOperator; between levels,
 * LevelOperators supply the joining word, with OR where no entry exists. Levels are 1-based and
 * grow one at a time. BuildWhereStatement writes values inline through CreateComparisonClause and
 * FormatSqlValue or, given a DbCommand, adds them as parameters and writes the parameter names
 * instead.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;

namespace Lannoto.Providers.SqliteManagement.QueryHelper.Clauses
{
	public class WhereStatement : List<List<WhereClause>>
	{
		/// <summary>
		/// Entry i is written after level i+1 in the SQL; the operator after the last level is
		/// stripped at the end of BuildWhereStatement.
		/// </summary>
		private List<LogicOperator> _levelOperators = new List<LogicOperator>();

		public int ClauseLevels => this.Count;

		public List<LogicOperator> LevelOperators
		{
			get { return _levelOperators; }
			set { _levelOperators = value; }
		}

		/// <summary>
		/// Permits only an existing level or the next one: with 2 levels, level 3 appends an empty
		/// level whose operator defaults to Or, and level 4 throws.
		/// </summary>
		private void AssertLevelExistance(int level)
		{
			if (this.Count < ((level) - 1)) { throw new Exception($"ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001|{level}|{level-1}"); }
			if (this.Count < level)
			{
				this.Add(new List<WhereClause>());
				LevelOperators.Add(LogicOperator.Or);
			}
		}

        /// <summary>
        /// With fewer than level-1 levels, one empty level is appended along with the operator;
        /// otherwise the operator replaces LevelOperators[level-2], the link between levels level-1
        /// and level. E.g. with 3 levels, AddLevel(3, And) joins levels 2 and 3 with AND, and level
        /// 1 changes nothing.
        /// </summary>
        public void AddLevel(int level, LogicOperator levelLogicOperator)
		{
			if (this.Count < level - 1)
			{
				this.Add(new List<WhereClause>());
				LevelOperators.Add(levelLogicOperator);
			}
			else if (level > 1)
			{
				LevelOperators[level - 2] = levelLogicOperator;
			}
		}

		public void Add(WhereClause clause)
		{
			this.Add(clause, 1);
		}

        /// <exception cref="Exception">If level is unreachable.</exception>

        public void Add(WhereClause clause, int level)
		{
			AddWhereClauseToLevel(clause, level);
		}

		/// <summary>
		/// Level-1 shortcut; the clause's operator towards the next clause in its level defaults to
		/// And.
		/// </summary>
		public WhereClause Add(
			string field,
			Comparison @operator,
			object compareValue,
			ComparisonMode comparisonMode)
		{
			return Add(field, @operator, compareValue, 1, comparisonMode);
		}

		public WhereClause Add(
			Enum field,
			Comparison @operator,
			object compareValue,
			ComparisonMode comparisonMode)
		{
			return Add(field.ToString(), @operator, compareValue, 1, comparisonMode);
		}

        /// <exception cref="Exception">If level is unreachable.</exception>

        public WhereClause Add(string field, Comparison @operator, object compareValue,int level, ComparisonMode comparisonMode, LogicOperator nextLogicOperator = LogicOperator.And)
		{
			var c = new WhereClause(field, @operator, compareValue, comparisonMode, nextLogicOperator, false);
			AddWhereClauseToLevel(c, level);
			return c;
		}

        /// <exception cref="Exception">If level is unreachable.</exception>
        private void AddWhereClauseToLevel(WhereClause clause, int level)
        {
            // Must run first: it creates the next level when needed, so the index level-1 is valid
            // below.
            this.AssertLevelExistance(level);
            this[level - 1].Add(clause);
        }

		public string BuildWhereStatement()
		{
            DbCommand usedDbCommand = null;
            return this.BuildWhereStatement(false, ref usedDbCommand);
		}

        /// <summary>
        /// With useCommandObject, usedDbCommand must not be null. Every value becomes a parameter
        /// added to it, and the parameter name goes into the SQL, except that null values and
        /// string arrays are written into the SQL directly.
        /// </summary>
        public string BuildWhereStatement(bool useCommandObject, ref DbCommand usedDbCommand)
        {
            // Each level becomes one text group: its clauses joined by their own operators, then
            // the level's operator.
            string result = "";
            for (int i = 0; i < this.Count; i++)
            {
                var levelItems = this[i];
                string levelItemString = "";
                foreach (WhereClause item in levelItems)
                {
                    string part1 = "";
                    if (useCommandObject)
                    {
                        // Numbered from the command's current parameter count, so names stay
                        // distinct across clauses and across builds on one command: field t.Name
                        // as the third parameter gives @p3_t_Name.
                        string parameterName = $"@p{usedDbCommand.Parameters.Count + 1}_{item.FieldName.Replace('.', '_')}";

                        DbParameter queryParameter = usedDbCommand.CreateParameter();
                        queryParameter.ParameterName = parameterName;
                        // A parameter is added for every clause, including those whose value the
                        // next step writes inline.
                        queryParameter.Value = item.Value;
                        usedDbCommand.Parameters.Add(queryParameter);

                        // Null values must become IS NULL and the case-insensitive IN forms need
                        // the string array itself, so those get the raw value; any other value
                        // becomes the parameter name wrapped in SqlLiteral, which is written
                        // without quotes.
                        part1 += CreateComparisonClause(item.FieldName, item.ComparisonOperator, item.Value == null || item.Value == DBNull.Value || item.ComparisonOperator == Comparison.InCaseSensitivity || item.ComparisonOperator == Comparison.NotInCaseSensitivity ? item.Value : new SqlLiteral(parameterName), item.CaseSensitivity);
                    }
                    else
                    {
                        part1 = CreateComparisonClause(item.FieldName, item.ComparisonOperator, item.Value, item.CaseSensitivity);
                    }
                    // Sub-clauses stay inside their parent's parentheses, each preceded by its own
                    // joining word.
                    foreach (WhereClause.SubClause subClause in item.SubClauses)
                    {
                        switch (subClause.LogicOperator)
                        {
                            case LogicOperator.And:
                                part1 += " AND ";
                                break;
                            case LogicOperator.AndNot:
                                part1 += " AND NOT ";
                                break;
                            case LogicOperator.Or:
                                part1 += " OR ";
                                break;
                        }
                        if (useCommandObject)
                        {
                            // Named after the parent clause's field; the count prefix still keeps
                            // each name unique.
                            string parameterName = $"@p{usedDbCommand.Parameters.Count + 1}_{item.FieldName.Replace('.', '_')}";

                            DbParameter queryParameter = usedDbCommand.CreateParameter();
                            queryParameter.ParameterName = parameterName;
                            queryParameter.Value = subClause.Value;
                            usedDbCommand.Parameters.Add(queryParameter);

                            part1 += CreateComparisonClause(subClause.FieldName, subClause.ComparisonOperator, subClause.Value == null || subClause.Value == DBNull.Value || subClause.ComparisonOperator == Comparison.InCaseSensitivity || subClause.ComparisonOperator == Comparison.NotInCaseSensitivity ? subClause.Value : new SqlLiteral(parameterName), subClause.CaseSensitivity);
                        }
                        else
                        {
                            part1 += CreateComparisonClause(subClause.FieldName, subClause.ComparisonOperator, subClause.Value, subClause.CaseSensitivity);
                        }
                    }
                    if (item.StartsWithNot)
                        levelItemString += "NOT ";
                    levelItemString += "(" + part1 + ") ";

                    // GetName returns null for an undefined enum value, and then no operator
                    // follows this clause.
                    string itemLogicOperator = System.Enum.GetName(typeof(LogicOperator), item.LogicOperator);
                    if (itemLogicOperator != null)
                    {
                        // Upper-casing the name AndNot would give ANDNOT, so this case is spelled
                        // out.
                        if (item.LogicOperator == LogicOperator.AndNot)
                            levelItemString += " AND NOT ";
                        else
                            levelItemString += itemLogicOperator.ToUpper() + " ";
                    }
                }

                // Drops the joining word left after the level's last clause; the first match wins,
                // and AND NOT does not end with AND, so it is reached.
                string[] endStrings = new[] { "OR", "AND", "AND NOT" };
                foreach (string end1 in endStrings)
                {
                    if (levelItemString.Trim().EndsWith(end1))
                    {
                        levelItemString = levelItemString.Substring(0, levelItemString.LastIndexOf(end1, StringComparison.InvariantCultureIgnoreCase));
                        break;
                    }
                }
                // A level of several clauses is parenthesised so the level operator binds to the
                // level as a whole.
                if (levelItems.Count > 1)
                {
                    result += " (" + levelItemString + ") ";
                }
                else
                {
                    result += " " + levelItemString + " ";
                }
                result += this.LevelOperators.Count > i ? (this.LevelOperators[i] == LogicOperator.AndNot ? " AND NOT" : " " + Enum.GetName(typeof(LogicOperator), this.LevelOperators[i]).ToUpper()) : " OR";
            }
            // Strips the operator after the last level: one level holding a = 1 reads " (a = 1)
            // OR" here and keeps only trailing spaces after the parenthesis.
            if (result.EndsWith("OR", StringComparison.CurrentCultureIgnoreCase))
            {
                result = result.Substring(0, result.Length - 2);
            }
            if (result.EndsWith("AND", StringComparison.CurrentCultureIgnoreCase))
            {
                result = result.Substring(0, result.Length - 3);
            }
            if (result.EndsWith("AND NOT", StringComparison.CurrentCultureIgnoreCase))
            {
                result = result.Substring(0, result.Length - 7);
            }
            return result;
        }

		/// <summary>
		/// A non-null value goes through FormatSqlValue after the operator; a null or DBNull value
		/// is allowed only with Equals or NotEquals, giving IS NULL or NOT ... IS NULL.
		/// </summary>
		internal static string CreateComparisonClause(string fieldName, Comparison comparisonOperator, object value,ComparisonMode caseSensitivity)
		{
			var result = "";

			if (value != null && value != DBNull.Value)
			{
				switch (comparisonOperator)
				{
					case Comparison.Equals:
						result = fieldName + (" = ") + FormatSqlValue(value);
						break;
					case Comparison.NotEquals:
						result = fieldName + (" <> ") + FormatSqlValue(value);
						break;
					case Comparison.IsNot:
                        result = fieldName + (" is not ") + FormatSqlValue(value);
                        break;
					case Comparison.GreaterThan:
						result = fieldName + (" > ") + FormatSqlValue(value);
						break;
					case Comparison.GreaterOrEquals:
						result = fieldName + (" >= ") + FormatSqlValue(value);
						break;
					case Comparison.LessThan:
						result = fieldName + (" < ") + FormatSqlValue(value);
						break;
					case Comparison.LessOrEquals:
						result = fieldName + (" <= ") + FormatSqlValue(value);
						break;
					case Comparison.Like:
						result = fieldName + (" LIKE ") + FormatSqlValue(value);
						break;
					case Comparison.NotLike:
						result = "NOT " + fieldName + (" LIKE ") + FormatSqlValue(value);
						break;
					case Comparison.In:
						// In and NotIn insert the list text unchanged, from a SqlLiteral's Value
						// or the value's ToString: the string "1,2" gives x IN (1,2) with no
						// quoting.
						if (value is SqlLiteral)
						{
							result = fieldName + (" IN ") + "(" + ((SqlLiteral) value).Value + ")";
						}
						else
						{
							result = fieldName + (" IN ") + "(" + value + ")";
						}
						break;
					case Comparison.NotIn:
						if (value is SqlLiteral)
						{
							result = fieldName + (" NOT IN ") + "(" + ((SqlLiteral) value).Value + ")";
						}
						else
						{
							result = fieldName + (" NOT IN ") + "(" + value + ")";
						}
						break;
					case Comparison.InCaseSensitivity:
						// The value must be a string[]; any other type fails this cast.
						var inarray = (string[])value;
						// SqliteDefault gives a plain list, {"a","b"} becoming x IN ('a','b'); any
						// other mode writes one equality per string with the custom collation,
						// joined by OR.
						if (caseSensitivity == ComparisonMode.SqliteDefault)
						{
							result = fieldName + (" IN ") + "(";
							for (int i = 0; i < inarray.Length; i++)
							{
								if (i > 0)
								{
									result += ",";
								}
								result += FormatSqlValue(inarray[i]);
							}
							result += ")";
						}
						else
						{
							// An empty array is rejected only in this branch; under SqliteDefault
							// it yields "x IN ()".
							if (inarray.Length == 0) { throw new Exception("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_002"); }
							// Outer parentheses only for several terms: {"a","b"} gives ((x = 'a'
							// COLLATE CUSTOMNOCASE) OR (x = 'b' COLLATE CUSTOMNOCASE)).
							if (inarray.Length > 1) { result = "("; }
							for (int i = 0; i < inarray.Length; i++)
							{
								if (i > 0)
								{
									result += " OR ";
								}
								result += "(" + fieldName + (" = ") + FormatSqlValue(inarray[i]) + " COLLATE " + CUSTOM_NO_CASE_COLLATION_NAME + ")";
							}
							if (inarray.Length > 1) { result += ")"; }
						}
						break;
					case Comparison.NotInCaseSensitivity:
						var arr = (string[])value;
						if (caseSensitivity == ComparisonMode.SqliteDefault)
						{
							result = fieldName + (" NOT IN ") + "(";
							for (int i = 0; i < arr.Length; i++)
							{
								if (i > 0)
								{
									result += ",";
								}
								result += FormatSqlValue(arr[i]);
							}
							result += ")";
						}
						else
						{
							if (arr.Length == 0) { throw new Exception("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003"); }
							if (arr.Length > 1) { result = "("; }
							// Terms are joined by AND, so a row matches only if it differs from
							// every string.
							for (int i = 0; i < arr.Length; i++)
							{
								if (i > 0)
								{
									result += " AND ";
								}
								result += "(" + fieldName + (" <> ") + FormatSqlValue(arr[i]) + " COLLATE " + CUSTOM_NO_CASE_COLLATION_NAME + ")";
							}
							if (arr.Length > 1) { result += ")"; }
						}
						break;
				}

				// The two array forms are excluded since they already place the collation on each
				// term.
				if (caseSensitivity == ComparisonMode.OrdinalIgnoreCase && comparisonOperator!= Comparison.InCaseSensitivity && comparisonOperator!= Comparison.NotInCaseSensitivity)
				{
					result += " COLLATE " + CUSTOM_NO_CASE_COLLATION_NAME;
				}

			}
			else
			{
				// Any other operator with a null value throws, the message carrying the operator's
				// name.
				if (comparisonOperator != Comparison.Equals && comparisonOperator != Comparison.NotEquals) { throw new Exception($"ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004|{comparisonOperator.ToString()}"); }

				switch (comparisonOperator)
				{
					case Comparison.Equals:
						result = fieldName + (" IS NULL");
						break;
					case Comparison.NotEquals:
						result = "NOT " + fieldName + (" IS NULL");
						break;
				}
			}

			return result;
		}
		/// <summary>
		/// SQLite rejects a statement naming a collation that is not registered on the connection;
		/// as a non-readonly static, assigning this changes all SQL built afterwards.
		/// </summary>
		public static string CUSTOM_NO_CASE_COLLATION_NAME = "CUSTOMNOCASE";

		/// <summary>
		/// Renders a value as SQL literal text; null and DBNull both give NULL.
		/// </summary>
		public static string FormatSqlValue(object someValue)
		{
            string result;

            if (someValue == null)
            {
                result = "NULL";
            }
            else if (someValue is ColumnProperty)
            {
                // Yields the bare column name, so a clause can compare against another column.
                result = ((ColumnProperty)someValue).ColumnName;
            }
            else if (someValue is System.Enum)
            {
                // Enums are written as numbers; unboxing to int succeeds only for enums whose
                // underlying type is int.
                result = ((int) someValue).ToString();
            }
            else
            {
                switch (someValue.GetType().Name)
                {
                    case "String":
                        // Embedded quotes are doubled: it's becomes 'it''s'.
                        result = "'" + ((string) someValue).Replace("'", "''") + "'";
                        break;
                    case "DateTime":

                        // ToUniversalTime would treat Unspecified as local time, so that kind is
                        // rejected; DateTime.MinValue is the one Unspecified value let through.
                        if (((DateTime) someValue).Kind == DateTimeKind.Unspecified && ((DateTime) someValue) != DateTime.MinValue)
                        {
                            if (System.Diagnostics.Debugger.IsAttached)
                                System.Diagnostics.Debugger.Break();
                            throw new ArgumentException("The Given date kind is Unspecified");
                        }
                            
						// Written in UTC with milliseconds; K adds Z for the Utc kind that
						// ToUniversalTime returns.
						result = "'" + ((DateTime)someValue).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fffK", System.Globalization.CultureInfo.InvariantCulture) + "'";
						break;
                    case "TimeSpan":
                        // Default TimeSpan format: 90 minutes gives '01:30:00'.
                        result = "'" + ((TimeSpan) someValue).ToString() + "'";
                        break;
                    case "DBNull":
                        result = "NULL";
                        break;
                    case "Boolean":
                        // ParseDataRowMember reads a stored long above zero back as true.
                        result = (bool) someValue ? "1" : "0";
                        break;
                    case "SqlLiteral":
                        // Inserted verbatim; this is how parameter names reach the SQL unquoted.
                        result = ((SqlLiteral) someValue).Value;
                        break;
                    default:
                        // Other values are formatted with the invariant culture.
                        result = Convert.ToString(someValue, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                }
            }
            return result;
		}

		/// <summary>
		/// Every clause of statement2, whatever its level, is appended to each level of the copy of
		/// statement1, so those conditions hold within every level; statement2's level operators
		/// play no part. The same WhereClause objects go into each level, and if statement1 has no
		/// levels none of statement2's clauses are added.
		/// </summary>
		public static WhereStatement CombineStatements(WhereStatement statement1, WhereStatement statement2)
		{
			var returnClause=Copy(statement1);
            for (int i = 0; i < statement2.ClauseLevels; i++)
            {
                foreach (WhereClause whereClause in statement2[i])
                {
                    for (int j = 0; j < returnClause.ClauseLevels; j++)
                    {
                        returnClause.AddWhereClauseToLevel(whereClause, j + 1);
                    }   
                }
            }

            return returnClause;
        }

        /// <summary>
        /// Rebuilds each WhereClause and SubClause from its fields into new level lists, so
        /// changing the copy's clause lists leaves the source's alone; values are passed along as
        /// they are.
        /// </summary>
        public static WhereStatement Copy(WhereStatement statement)
		{
            var wStatement = new WhereStatement();
		    var levelNumber = 0;
            foreach (List<WhereClause> level in statement)
            {
                levelNumber++;
                wStatement.Add(new List<WhereClause>());
                foreach (WhereClause whereClause in statement[levelNumber-1])
                {
                    var wClause = new WhereClause(whereClause.FieldName,whereClause.ComparisonOperator,whereClause.Value,whereClause.CaseSensitivity,whereClause.LogicOperator, false);
                    foreach (WhereClause.SubClause subClause in whereClause.SubClauses.Select(subClause => new WhereClause.SubClause(subClause.LogicOperator, subClause.FieldName, subClause.ComparisonOperator, subClause.Value, subClause.CaseSensitivity)))
                    {
                        wClause.SubClauses.Add(subClause);
                    }
                    wStatement[levelNumber - 1].Add(wClause);
                }
            }
            // The copy gets its own list holding the same operators.
            wStatement.LevelOperators.AddRange(statement.LevelOperators);
            return wStatement;
        }

    }
}
