using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using telvoNia;
using Xunit;

namespace telvoNia.Tests
{
    public class RequestTests
    {
        [Fact]
        public void StartingARequestReportsItToTheAgent()
        {
            long mark = Agent.Mark();
            var c = Agent.Request("/cart");
            c.Request.QueryString = new QueryString("?id=7");
            c.Request.Method = "POST";
            c.Request.Headers["User-Agent"] = "curl/8";
            c.Request.Headers["Cookie"] = "sid=abc";
            c.Connection.RemoteIpAddress = System.Net.IPAddress.Parse("127.0.0.5");
            DotNetCoreProfiler.CMpr(c, 1);
            Agent.End(c);

            var npr = Agent.Since(mark).Calls("Npr");
            Assert.Equal(2, npr.Length);
            string[] a = npr[0];
            Assert.Equal("/cart?id=7", a[1]);
            Assert.Equal("127.0.0.5", a[2]);
            Assert.Equal(Environment.CurrentManagedThreadId.ToString(), a[3]);
            Assert.Equal("-", a[4]);
            Assert.True(Guid.TryParse(a[5], out _));
            Assert.Equal("/", a[6]);
            Assert.Equal("8080", a[7]);
            Assert.Equal("1", a[8]);
            Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d$", a[9]);
            Assert.Equal("POST", a[11]);
            Assert.Equal("200", a[12]);
            Assert.Contains("User-Agent=curl/8#~#", a[13]);
            Assert.Equal("sid=abc#~#", a[14]);
            Assert.Equal("curl/8", a[15]);
            Assert.Equal("1", a[16]);
            Assert.Equal(a[5], npr[1][5]);
        }
    }
}
