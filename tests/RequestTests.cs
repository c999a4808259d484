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
            // Begin logs one Npr and End another, both with the same GUID.
            Agent.End(Agent.Begin(c));

            var npr = Agent.Since(mark).Calls("Npr");
            Assert.Equal(2, npr.Length);
            string[] a = npr[0];
            // The fields are path and query, remote IP, managed thread id, "-", GUID, "/", site
            // name (the Host port unless set), node, and time. Then come method, status, headers
            // as "name=value#~#", cookies, user agent, and 1.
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

        [Fact]
        public void AnEGGuidHeaderIsJoinedOnlyWithFlag1()
        {
            long mark = Agent.Mark();
            var ignored = Agent.Request();
            ignored.Request.Headers["eG-GUID"] = "0a1b#~#1.4";
            // Ending a request that never began logs nothing: the header is only read on flag 1.
            DotNetCoreProfiler.CMpr(ignored, 0);
            Assert.Empty(Agent.Since(mark));

            var joined = Agent.Request();
            joined.Request.Headers["eG-GUID"] = "0a1b#~#1.4";
            Agent.End(Agent.Begin(joined));
            Agent.End(Agent.Begin());

            var npr = Agent.Since(mark).Calls("Npr");
            Assert.Equal(4, npr.Length);
            // A joined trace takes its GUID and node from the "0a1b#~#1.4" header, at both start
            // and end.
            Assert.Equal(("0a1b", "1.4"), (npr[0][5], npr[0][8]));
            Assert.Equal(("0a1b", "1.4"), (npr[1][5], npr[1][8]));
            // After End, a plain request starts a new trace at node 1 rather than keeping the
            // joined GUID.
            Assert.NotEqual("0a1b", npr[2][5]);
            Assert.Equal("1", npr[2][8]);
        }

        [Fact]
        public void StaticAssetsAreNotTraced()
        {
            long mark = Agent.Mark();
            foreach (string path in new[] { "/app.js", "/site.css", "/app.js.map", "/favicon.ico" })
                Agent.Begin(Agent.Request(path));
            Assert.Empty(Agent.Since(mark));
        }

        [Fact]
        public void RumHandsTheTraceToAjaxCallsInAHeaderAndToPagesInACookie()
        {
            var ajax = Agent.Request();
            ajax.Request.Headers["EGRUM"] = "isAjax:true";
            Agent.End(Agent.Begin(ajax));
            var page = Agent.Begin();
            Agent.End(page);

            // An EGRUM header of "isAjax:true" gets the trace back in a response header, as
            // GUID#~#1||0, and no cookie. A page gets the cookie and no header.
            Assert.Matches("^[0-9a-f-]{36}#~#1\\|\\|0$", ajax.Response.Headers["EGRUM_BTM"].ToString());
            Assert.Equal(0, ajax.Response.Headers.SetCookie.Count);
            Assert.StartsWith("EGRUM_BTM=", page.Response.Headers.SetCookie.ToString());
            Assert.Equal(0, page.Response.Headers["EGRUM_BTM"].Count);
        }

        [Fact]
        public void TheEndOfATransactionWritesTheRumScriptIntoHtmlAndClearsTheTrace()
        {
            // The script is written only into a response whose content type is text/html; a
            // charset suffix still matches.
            File.WriteAllText("lorviVan.rum", "<script>rum()</script>");
            try
            {
                long mark = Agent.Mark();
                var text = Agent.Begin();
                text.Response.ContentType = "text/plain";
                Agent.End(text);
                var html = Agent.Begin();
                html.Response.ContentType = "text/html; charset=utf-8";
                Agent.End(html);

                var lines = Agent.Since(mark);
                Assert.Equal(2, lines.Calls("FinT").Length);
                Assert.Equal(0, text.Response.Body.Length);
                Assert.Equal("<script>rum()</script>", Body(html));
                var npr = lines.Calls("Npr");
                // Each End clears the trace, so only the next Begin gets a new GUID.
                Assert.Equal(npr[0][5], npr[1][5]);
                Assert.NotEqual(npr[1][5], npr[2][5]);
            }
            finally
            {
                File.Delete("lorviVan.rum");
            }
        }

        [Fact]
        public void TheSiteIsNamedByTheEnvironmentWhenSet()
        {
            // Overrides the port as site name; it is reset in finally so later tests see "8080"
            // again.
            Environment.SetEnvironmentVariable("EG_DOTNETCORE_SITENAME", "shop-site");
            try
            {
                long mark = Agent.Mark();
                Agent.End(Agent.Begin());
                Assert.Equal("shop-site", Agent.Since(mark).Calls("Npr")[0][7]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("EG_DOTNETCORE_SITENAME", null);
            }
        }

        static string Body(HttpContext c)
        {
            // Rewound because the write left the position at the end.
            c.Response.Body.Position = 0;
            return new StreamReader(c.Response.Body).ReadToEnd();
        }
    }
}
