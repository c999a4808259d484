/*
 * Checks how exceptions and logged messages reach the agent as Ned and DbNed lines, each tied to
 * the current trace by its GUID. Fields are read by position: type name, message, stack, GUID and
 * a last field. It also checks that an unhandled exception ends its trace.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using telvoNia;
using Xunit;

namespace telvoNia.Tests
{
    public class ErrorTests
    {
        static Exception Thrown(Exception e)
        {
            // Throwing and catching gives the exception a stack trace that names this method,
            // which the Ned stack field is checked against.
            try { throw e; } catch (Exception caught) { return caught; }
        }

        [Fact]
        public void OnlyTheFirstDispatchedExceptionOfARequestIsReported()
        {
            var lines = Agent.Traced(() =>
            {
                var first = Thrown(new InvalidOperationException("outer", new TimeoutException("inner ")));
                DotNetCoreProfiler.Mer(ExceptionDispatchInfo.Capture(first));
                DotNetCoreProfiler.Mer(ExceptionDispatchInfo.Capture(new ArgumentException("second")));
            });
            var ned = Assert.Single(lines.Calls("Ned"));
            Assert.Equal("InvalidOperationException", ned[1]);
            // The inner exception's message comes before the outer one's.
            Assert.Equal("inner outer", ned[2]);
            Assert.Contains("Thrown", ned[3]);
            Assert.Equal(Agent.Guid(lines), ned[4]);
            Assert.Equal("0", ned[5]);
        }

        [Fact]
        public void AnUnhandledExceptionIsReportedAndEndsTheTrace()
        {
            long mark = Agent.Mark();
            Agent.Begin();
            DotNetCoreProfiler.Meh(Thrown(new InvalidOperationException("boom")));
            var next = Agent.Begin();
            Agent.End(next);

            var lines = Agent.Since(mark);
            // Meh writes Ned and Mt right after the first Npr, and the next Begin follows with no
            // End for the first request. A request that ends normally writes two Npr lines and
            // then FinT.
            Assert.Equal(new[] { "Npr", "Ned", "Mt", "Npr", "Npr", "FinT" }, lines.Select(l => l[0]));
            Assert.Equal("boom", lines[1][2]);
            Assert.Equal(lines[0][5], lines[1][4]);
            // The second request's Npr has a different GUID, which shows that Meh ended the first
            // trace.
            Assert.NotEqual(lines[0][5], lines[3][5]);
        }

        [Fact]
        public void ADatabaseErrorReachesTheDatabaseChannel()
        {
            var lines = Agent.Traced(() =>
            {
                using var conn = new SqliteConnection("Data Source=:memory:");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT * FROM missing";
                var e = Assert.Throws<SqliteException>(() => cmd.ExecuteScalar());
                DotNetCoreProfiler.MDBECk(e);
            });
            var dbned = Assert.Single(lines.Calls("DbNed"));
            Assert.Equal("SqliteException", dbned[1]);
            Assert.Contains("no such table: missing", dbned[2]);
            Assert.Equal(Agent.Guid(lines), dbned[4]);
            // There are two Npr lines, as for a request that ends normally, so a database error
            // does not end the trace.
            Assert.Equal(2, lines.Calls("Npr").Length);
        }

        [Fact]
        public void LoggedMessagesReachTheAgentWithTheRequestsGuid()
        {
            var lines = Agent.Traced(() => DotNetCoreProfiler.lNEve("disk low"));
            // A logged message has no type or stack, and its last field is "1" where a dispatched
            // exception's is "0".
            Assert.Equal(new[] { "Ned", "", "disk low", "", Agent.Guid(lines), "1" }, Assert.Single(lines.Calls("Ned")));
        }

        [Fact]
        public void NlogfunexsTakesTheExceptionFirstAndTheEventLogOnlyType1()
        {
            var ned = Agent.Traced(() =>
            {
                var e = new FormatException("bad");
                DotNetCoreProfiler.nlogfunex("parse failed", e);
                DotNetCoreProfiler.nlogfunexs(e, "parse failed");
                DotNetCoreProfiler.winEvtLog("warning entry", 2);
                DotNetCoreProfiler.winEvtLog("error entry", 1);
            }).Calls("Ned");
            // Both argument orders give the same line, and only the event-log entry of type 1 is
            // reported, so four calls give three lines.
            Assert.Equal(3, ned.Length);
            // The message passed to the call comes before the exception's own message.
            Assert.Equal(new[] { "FormatException", "parse failed bad" }, ned[0][1..3]);
            Assert.Equal(ned[0], ned[1]);
            Assert.Equal("error entry", ned[2][2]);
        }
    }
}
