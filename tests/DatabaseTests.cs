/*
 * Checks the database hooks: the name drawn from a connection string, and the lac lines that
 * entries and exits write around opening a SQLite connection and running a command. Entries are
 * capped at the DB_STACK_DEPTH that Agent writes into the config.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;
using telvoNia;
using Xunit;

namespace telvoNia.Tests
{
    public class DatabaseTests
    {
        [Theory]
        [InlineData(@"Data Source=C:\a\b\c\Data.sqlite", "Data")]
        [InlineData(@"Data Source=C:\a\b\c\Data.db", "Data")]
        [InlineData("Data Source=:memory:", ":memory:")]
        [InlineData("Data Source=foo.db", "foo")]
        [InlineData("Data Source=foo.db3", "foo")]
        [InlineData("Data Source=foo.sqlite", "foo")]
        [InlineData("Data Source=foo.sqlite3", "foo")]
        [InlineData(null, "")]
        [InlineData("Server=db1;Database=shop", " ")]
        public void ConnectionStringsReduceToDataSourceNames(string connectionString, string name)
        {
            // The name is the file name with no directory and no .db, .db3, .sqlite or .sqlite3
            // extension. ":memory:" is kept as it is, null gives "", and a string with no Data
            // Source gives a single space.
            Assert.Equal(name, DotNetCoreProfiler.GetDataSourceName(connectionString));
        }

        [Fact]
        public void OpeningAConnectionAndRunningACommandReachTheAgent()
        {
            using var conn = new SqliteConnection("Data Source=:memory:");
            var lac = Agent.Traced(() =>
            {
                DotNetCoreProfiler.MDELog(conn, 108);
                conn.Open();
                DotNetCoreProfiler.MDEELog(conn, 108);
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT $n";
                cmd.Parameters.AddWithValue("$n", 5);
                DotNetCoreProfiler.MDELog(cmd, 0);
                cmd.ExecuteScalar();
                DotNetCoreProfiler.MDEELog(cmd, 0);
            }).Calls("lac");
            Assert.Equal(4, lac.Length);
            Assert.Equal(new[] { "lac", "1", " ", "Data Source=:memory:", "main", ":memory:", "1" }, lac[0]);
            // An exit line carries only its flag "0" and five empty fields.
            Assert.Equal(new[] { "lac", "0", "", "", "", "", "" }, lac[1]);
            // Parameters follow the SQL as "; Parameters -name = value," and then a literal
            // backslash-n. It is not a real newline, which Agent.Since would take as the end of a
            // line.
            Assert.Equal(new[] { "lac", "1", " ", "SELECT $n; Parameters -$n = 5,\\n", "main", conn.DataSource, "0" }, lac[2]);
            Assert.Equal("0", lac[3][1]);
        }

        [Fact]
        public void CallsPastTheCapAreNotSentAndNeitherAreTheirExits()
        {
            var flags = Agent.Traced(() =>
            {
                using var conn = new SqliteConnection("Data Source=:memory:");
                for (int i = 0; i < Agent.DbStackDepth + 1; i++)
                    DotNetCoreProfiler.MDELog(conn, 108);
                for (int i = 0; i < Agent.DbStackDepth + 1; i++)
                    DotNetCoreProfiler.MDEELog(conn, 108);
            }).Calls("lac").Select(l => l[1]);
            // The cap is 2, so the third entry is not sent and neither is one exit. Three entries
            // and three exits therefore give two "1" lines and two "0" lines.
            Assert.Equal(new[] { "1", "1", "0", "0" }, flags);
        }
    }
}
