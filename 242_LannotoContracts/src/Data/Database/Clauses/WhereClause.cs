/*
 * A WHERE condition: a field, an operator and a value, plus how it joins the previous condition
 * and an optional leading NOT. Extra subclauses, each with its own AND/OR, are added to the
 * condition through AddClause. JoinClause and SubJoinClause accept only clauses whose
 * LogicOperator is And.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database.Enums;

namespace Lannoto.Contracts.Data.Database.Clauses
{
    public struct WhereClause
    {
        private LogicOperator mLogicOperator;
        private string mFieldName;
        private Comparison mComparisonOperator;
        private object mValue;
        private ComparisonMode casesensitivity;
        /// <summary>
        /// Created only by the constructors; default(WhereClause) leaves it null, and AddClause
        /// then throws. The struct is copied by value, but copies share this same list.
        /// </summary>
        public List<SubClause> SubClauses;

        #region Properties
        public LogicOperator LogicOperator
        {
            get { return mLogicOperator; }
            set { mLogicOperator = value; }
        }

        public string FieldName
        {
            get { return mFieldName; }
            set { mFieldName = value; }
        }

        public Comparison ComparisonOperator
        {
            get { return mComparisonOperator; }
            set { mComparisonOperator = value; }
        }

        public object Value
        {
            get { return mValue; }
            set { mValue = value; }
        }

        public ComparisonMode CaseSensitivity
        {
            get { return casesensitivity; }
            set { casesensitivity = value; }
        }

        /// <summary>
        /// When true, the whole condition is negated with a leading NOT.
        /// </summary>
        public bool StartsWithNot { get; set; }
        #endregion

        /// <summary>
        /// By default the condition joins with AND, uses SQLite's default case handling and has no
        /// NOT.
        /// </summary>
        public WhereClause(string field, Comparison firstCompareOperator, object firstCompareValue, ComparisonMode caseSensitivity = ComparisonMode.SqliteDefault, LogicOperator logicOperator = LogicOperator.And, bool startsWithNot = false)
        {
            mLogicOperator = logicOperator;

            mFieldName = field;
            mComparisonOperator = firstCompareOperator;
            mValue = firstCompareValue;

            SubClauses = new List<SubClause>();

            casesensitivity = caseSensitivity;

            StartsWithNot = startsWithNot;
        }

        /// <summary>
        /// Takes the name and case sensitivity from the FieldProperty, so this overload has no
        /// separate case parameter.
        /// </summary>
        public WhereClause(FieldProperty field, Comparison firstCompareOperator, object firstCompareValue, LogicOperator logicOperator = LogicOperator.And, bool startsWithNot = false)
        {
            mLogicOperator = logicOperator;
            mFieldName = field.FullName;
            mComparisonOperator = firstCompareOperator;
            mValue = firstCompareValue;
            SubClauses = new List<SubClause>();
            casesensitivity = field.CaseSensitivity;
            StartsWithNot = startsWithNot;
        }

        /// <summary>
        /// Adds to the shared list, so the change is seen through every copy of this struct that
        /// came from the same constructor call.
        /// </summary>
        public void AddClause(LogicOperator logic, string fieldName, Comparison compareOperator, object compareValue, ComparisonMode caseSensitivity = ComparisonMode.SqliteDefault)
        {
            SubClause subclause = new SubClause(logic, fieldName, compareOperator, compareValue, caseSensitivity);

            SubClauses.Add(subclause);
        }

        /// <summary>
        /// One extra condition in the clause's list. Its own LogicOperator says how it is combined.
        /// </summary>
        public struct SubClause
        {
            public LogicOperator LogicOperator;
            public Comparison ComparisonOperator;
            public object Value;
            public string FieldName;
            public ComparisonMode CaseSensitivity;

            public SubClause(LogicOperator logic, string fieldName, Comparison compareOperator, object compareValue, ComparisonMode caseSensitivity)
            {
                LogicOperator = logic;
                ComparisonOperator = compareOperator;
                Value = compareValue;
                FieldName = fieldName;
                CaseSensitivity = caseSensitivity;
            }
        }
    }
}
