/*
 * Checks the custom-value hook and the values gathered at the end of a transaction, running the
 * hooks inside Agent.Traced and keeping the DcCalRec or DCStat lines.
 */
using System.IO;
using System.Linq;
using System.Text;
using telvoNia;
using Xunit;

namespace telvoNia.Tests
{
    public static class Collected
    {
        public static string Value() => "from a static method";
    }

    public class DataCollectionTests
    {
        [Fact]
        public void CustomValuesReachTheAgentWithTheSiteName()
        {
            var rec = Agent.Traced(() =>
            {
                // The line holds the value, then 8080 (the port of Agent.Request's host), then the
                // third argument, then the second.
                DotNetCoreProfiler.colBC(42L, 2, 9UL);
                DotNetCoreProfiler.colBC("gold", 3, 10UL);
            }).Calls("DcCalRec");
            Assert.Equal(new[] { "DcCalRec", "42", "8080", "9", "2" }, rec[0]);
            Assert.Equal(new[] { "DcCalRec", "gold", "8080", "10", "3" }, rec[1]);
        }

        [Fact]
        public void TheEndOfATransactionCollectsStaticMethodsAndStoredValues()
        {
            string method = "1,_,_," + typeof(Collected).Assembly.Location + "," + typeof(Collected).FullName + ",Value|";
            // Each entry's leading number comes back after "=" in its DCStat line. "absent" is
            // never stored, so it yields no line.
            File.WriteAllText("lorviVan.dc", method + "eGTSSF|~|2,_,_,basket|3,_,_,count|4,_,_,absent|");
            try
            {
                var stat = Agent.Traced(() =>
                {
                    DotNetCoreProfiler.stdc("basket", Encoding.UTF8.GetBytes("3 items"));
                    // A second value for "basket" is ignored, so its line still shows "3 items".
                    DotNetCoreProfiler.stdc("basket", Encoding.UTF8.GetBytes("4 items"));
                    DotNetCoreProfiler.stdc1("count", 5);
                }).Calls("DCStat").Select(l => l[1] + "=" + l[2]);
                Assert.Equal(new[] { "from a static method=1", "3 items=2", "5=3" }, stat);
            }
            finally
            {
                // Runs even when an assertion fails, so the file never outlasts the test.
                File.Delete("lorviVan.dc");
            }
        }
    }
}
