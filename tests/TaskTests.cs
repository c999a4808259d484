/*
 * Checks that msqAlp with 314 writes numbered StoreTaskGUID lines. A worker thread then writes
 * ServeTaskGUID and FinTaskExec lines for the first task.
 */
using System.Threading;
using System.Threading.Tasks;
using telvoNia;
using Xunit;

namespace telvoNia.Tests
{
    public class TaskTests
    {
        [Fact]
        public void ATaskIsScheduledStartedAndFinishedUnderItsOwnTrace()
        {
            var first = new Task(() => { });
            var second = new Task(() => { });
            var lines = Agent.Traced(() =>
            {
                DotNetCoreProfiler.msqAlp(314, first);
                DotNetCoreProfiler.msqAlp(314, second);
                // A thread of its own, as a task's flow would run on; the flow's context goes with it.
                var worker = new Thread(() =>
                {
                    DotNetCoreProfiler.msqAlp(315, first);
                    DotNetCoreProfiler.msqAlp(314, new Task(() => { }));
                    DotNetCoreProfiler.msqAlp(316, first);
                });
                worker.Start();
                worker.Join();
            });
            Assert.Equal(new[] { "StoreTaskGUID", first.Id.ToString(), "1" }, lines[1]);
            Assert.Equal(new[] { "StoreTaskGUID", second.Id.ToString(), "2" }, lines[2]);
            Assert.Equal(first.Id.ToString(), lines[3][1]);
            Assert.Equal(("ServeTaskGUID", 4), (lines[3][0], lines[3].Length));
            // The task scheduled on the worker after 315 is numbered 1 again, so the worker runs
            // under the first task's own trace.
            Assert.Equal("1", lines[4][2]);
            Assert.Equal("FinTaskExec", lines[5][0]);
        }
    }
}
