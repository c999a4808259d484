/*
 * Checks that METHOD_STACK_DEPTH caps the method entries written as nef lines, and that exits are
 * written as neef lines only for sent entries.
 */
using System.Linq;
using telvoNia;
using Xunit;

namespace telvoNia.Tests
{
    public class MethodTests
    {
        [Fact]
        public void EntriesUpToTheCapReachTheAgentAndTheirExitsPairWithThem()
        {
            var lines = Agent.Traced(() =>
            {
                // Five entries meet a cap of 3, so ids 4 and 5 are not sent and neither are their
                // exits.
                for (ulong id = 1; id <= Agent.MethodStackDepth + 2; id++)
                    DotNetCoreProfiler.Efn(id, 226);
                for (ulong id = Agent.MethodStackDepth + 2; id >= 1; id--)
                    DotNetCoreProfiler.Eefn(id, 226);
            });

            Assert.Equal(new[] { "1", "2", "3" }, lines.Calls("nef").Select(l => l[1]));
            Assert.All(lines.Calls("nef"), l => Assert.Equal("226", l[2]));
            Assert.Equal(new[] { "3", "2", "1" }, lines.Calls("neef").Select(l => l[1]));
        }

        [Fact]
        public void DatabaseTypesHaveTheirOwnCapAndOtherTypesTheirOwnCount()
        {
            var lines = Agent.Traced(() =>
            {
                for (ulong id = 1; id <= Agent.MethodStackDepth; id++)
                    DotNetCoreProfiler.Efn(id, 226);
                for (ulong id = 11; id <= 14; id++)
                    DotNetCoreProfiler.Efn(id, 300 + (int)id % 6);
                DotNetCoreProfiler.Efn(21, 227);
            });

            Assert.Equal(new[] { "1", "2", "3", "11", "12", "21" }, lines.Calls("nef").Select(l => l[1]));
        }
    }
}
