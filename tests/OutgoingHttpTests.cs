/*
 * Checks that an outgoing request gets an eG-GUID header holding the trace's GUID and a node
 * number joined by "#~#", and that the hooks log Necd and TagResHTExit lines for it.
 */
using System;
using System.Net;
using System.Net.Http;
using telvoNia;
using Xunit;

namespace telvoNia.Tests
{
    public class OutgoingHttpTests
    {
        [Fact]
        public void AnOutgoingRequestCarriesAChildNodeOfTheTrace()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:5081/pay");
            var lines = Agent.Traced(() =>
            {
                DotNetCoreProfiler.Mhsct(request);
                DotNetCoreProfiler.MsHRes(request);
            });
            string guid = Agent.Guid(lines);
            // The first outgoing call of a trace is node 1.1.
            Assert.Equal(guid + "#~#1.1", Assert.Single(request.Headers.GetValues("eG-GUID")));
            // The Necd line holds the URL, the port, the node and an empty last field.
            Assert.Equal(new[] { "Necd", "http://127.0.0.1:5081/pay", "5081", "1.1", "" }, Assert.Single(lines.Calls("Necd")));
            // For a request message, the exit line carries the request's method.
            Assert.Equal(new[] { "TagResHTExit", "POST" }, Assert.Single(lines.Calls("TagResHTExit")));
        }

        [Fact]
        public void EachOutgoingRequestGetsTheNextNodeAndNoResponseIs502()
        {
#pragma warning disable SYSLIB0014
            var legacy = WebRequest.CreateHttp("http://127.0.0.1:5081/b");
#pragma warning restore SYSLIB0014
            var lines = Agent.Traced(() =>
            {
                DotNetCoreProfiler.Mhsct(new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:5081/a"));
                DotNetCoreProfiler.Mhct(legacy);
                DotNetCoreProfiler.MsHRest(null);
            });
            var necd = lines.Calls("Necd");
            Assert.Equal("1.1", necd[0][3]);
            // Node numbers keep counting across both request types in one trace, and a
            // WebRequest's line shows "HTTP" where the port would be.
            Assert.Equal(new[] { "Necd", "http://127.0.0.1:5081/b", "HTTP", "1.2", "" }, necd[1]);
            Assert.Equal(Agent.Guid(lines) + "#~#1.2", legacy.Headers["eG-GUID"]);
            // A null response puts 502 in the exit line.
            Assert.Equal(new[] { "TagResHTExit", "502" }, Assert.Single(lines.Calls("TagResHTExit")));
        }
    }
}
