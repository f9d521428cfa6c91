using System;
using System.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Providers.SqliteManagement;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// The configuration database declares its keys, ids and texts Int (240's schema); they are
    /// read back as stored, not cut to the number they start with.
    /// </summary>
    public class ConfigDatabaseTests
    {
        [Fact]
        public void AnIntColumnGivesBackItsTextKeyAndNumber()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            try
            {
                var provider = new SqliteProvider(new TraceSource(string.Empty, false));
                using (var context = provider.GetContext(new ConnectionStringDetails { DataSource = path }, false))
                {
                    context.CreateTable("Pool", new[]
                    {
                        new FieldProperty { Name = "PoolId", FieldType = DataType.Int, PrimaryKey = true, NotNull = true },
                        new FieldProperty { Name = "PriorityType", FieldType = DataType.Int },
                    });
                    context.ExecuteParameterizedNonQuery("INSERT INTO Pool (PoolId, PriorityType) VALUES (?, ?)", "5618a6ec-537e-4031-8c0c-fc6b6bf5c8f0", 2);
                    var row = context.ExecuteQuery("SELECT PoolId, PriorityType FROM Pool").Rows[0];

                    Assert.Equal("5618a6ec-537e-4031-8c0c-fc6b6bf5c8f0", provider.ParseDataRowMember<string>(row, "PoolId"));
                    Assert.Equal(2, provider.ParseDataRowMember<int>(row, "PriorityType"));
                    context.Commit();
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AWhereLevelOpenedWithAndNarrowsTheClausesBeforeIt()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            try
            {
                var provider = new SqliteProvider(new TraceSource(string.Empty, false));
                using (var context = provider.GetContext(new ConnectionStringDetails { DataSource = path }, false))
                {
                    context.CreateTable("Job", new[]
                    {
                        new FieldProperty { Name = "Name", FieldType = DataType.Text },
                        new FieldProperty { Name = "Type", FieldType = DataType.Integer },
                    });
                    context.ExecuteParameterizedNonQuery("INSERT INTO Job (Name, Type) VALUES (?, ?), (?, ?), (?, ?)", "web", 1, "web", 2, "db", 1);
                    var query = provider.GetQueryBuilder();
                    query.QueryType = QueryType.Select;
                    query.SelectAllColumns();
                    query.SelectFromTable("Job");
                    query.AddWhere(new WhereClause("Name", Comparison.Equals, "web", ComparisonMode.SqliteDefault));
                    query.AddWhereLevel(2, LogicOperator.And);
                    query.AddWhere(new WhereClause("Type", Comparison.Equals, 1, ComparisonMode.SqliteDefault), 2);

                    Assert.Equal(1, context.ExecuteQuery(query.BuildQuery()).Rows.Count);
                    context.Commit();
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ATableWithAnAutoIncrementKeyIsCreatedWhenMissing()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            try
            {
                var provider = new SqliteProvider(new TraceSource(string.Empty, false));
                using (var context = provider.GetContext(new ConnectionStringDetails { DataSource = path }, false))
                {
                    context.CreateTableIfNotExists("Agent", new[]
                    {
                        new FieldProperty { Name = "Id", FieldType = DataType.Integer, PrimaryKey = true, AutoIncrement = true, NotNull = true },
                        new FieldProperty { Name = "Name", FieldType = DataType.Text },
                    });
                    context.ExecuteParameterizedNonQuery("INSERT INTO Agent (Name) VALUES (?)", "alice");

                    Assert.Equal(1, provider.ParseDataRowMember<int>(context.ExecuteQuery("SELECT Id FROM Agent").Rows[0], "Id"));
                    context.Commit();
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
