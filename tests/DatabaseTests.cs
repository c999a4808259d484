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
            Assert.Equal(name, DotNetCoreProfiler.GetDataSourceName(connectionString));
        }
    }
}
