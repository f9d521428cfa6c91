/*
 * Creates a throwaway SQLite file with a table whose two columns are both declared Int, stores a
 * GUID text in the key and a number in the other, and checks that each is parsed back unchanged.
 * The file is deleted in finally whether the asserts pass or not.
 */
using System;
using System.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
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
                    // Positional ? parameters; SQLite keeps a value that cannot be read as a
                    // number as text, so the GUID is stored whole.
                    context.ExecuteParameterizedNonQuery("INSERT INTO Pool (PoolId, PriorityType) VALUES (?, ?)", "5618a6ec-537e-4031-8c0c-fc6b6bf5c8f0", 2);
                    var row = context.ExecuteQuery("SELECT PoolId, PriorityType FROM Pool").Rows[0];

                    // The key must come back as the full GUID string, not as 5618, the number its
                    // leading digits spell.
                    Assert.Equal("5618a6ec-537e-4031-8c0c-fc6b6bf5c8f0", provider.ParseDataRowMember<string>(row, "PoolId"));
                    Assert.Equal(2, provider.ParseDataRowMember<int>(row, "PriorityType"));
                    // The commit comes after the asserts, inside the using, so the context is
                    // still open for it.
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
