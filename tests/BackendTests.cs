/*
 * Checks how each backend hook turns the object it is handed into the one tab-separated line it
 * writes to lorviVan.log. These tests open no request, so only the hook's own lines follow the
 * mark.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using telvoNia;
using Xunit;

namespace telvoNia.Tests
{
    public class BackendTests
    {
        [Fact]
        public void QueueNamesReachTheAgentWithTheirIds()
        {
            long mark = Agent.Mark();
            // The scheme is dropped, leaving host and path, and the id passed first ends the line.
            DotNetCoreProfiler.azQ(7, new { Uri = new Uri("https://shop.queue.example/orders") });
            Assert.Equal(new[] { "MapQName", "shop.queue.example/orders", "7" }, Assert.Single(Agent.Since(mark)));
        }

        [Fact]
        public void QueueNamesFallBackWhenTheUsualOneIsMissing()
        {
            long mark = Agent.Mark();
            // With Uri null the name comes from StorageUri, here a plain string, and its scheme is
            // stripped as well.
            DotNetCoreProfiler.azQ(1, new { Uri = (Uri)null, StorageUri = "https://shop.queue.example/q2" });
            DotNetCoreProfiler.rbbtq("", "order.created", 2);
            DotNetCoreProfiler.rbbtq("", "", 3);
            DotNetCoreProfiler.rbtqC("", 4);
            DotNetCoreProfiler.actq(null, 5);
            DotNetCoreProfiler.tbcpro(new { Destination = "queue://invoices" }, 6);
            DotNetCoreProfiler.tbcpro(new { Destination = (string)null }, 9);
            DotNetCoreProfiler.tbcpro(null, 7);
            DotNetCoreProfiler.tbcons(null, 8);

            // Each missing name has its own text. rbbtq with both names empty and rbtqC give
            // lower-case "unknown", actq gives a single space, and a missing destination gives
            // "Unknown". Nine calls give eight lines, so one of the last three calls writes none.
            Assert.Equal(new[] { "shop.queue.example/q2", "order.created", "unknown", "unknown", " ", "queue://invoices", "Unknown", "Unknown" },
                Agent.Since(mark).Select(l => l[1]));
        }

        [Fact]
        public void AMongoCollectionAndItsServerReachTheAgent()
        {
            long mark = Agent.Mark();
            var address = new { Host = "mongo1", Port = 27017 };
            var collection = new { FullName = "shop.orders", Database = new { Server = new { Instance = new { Address = address } } } };
            // Any object with FullName and a Database.Server.Instance.Address chain holding Host
            // and Port is enough, so the hook reads these members by name.
            DotNetCoreProfiler.mDBchk(collection, "find");
            Assert.Equal(new[] { "MDBCall", "shop.orders", "mongo1", "27017", "find" }, Assert.Single(Agent.Since(mark)));
        }

        [Fact]
        public void AllServersOfAnLdapConnectionReachTheAgent()
        {
            long mark = Agent.Mark();
            using var ldap = new LdapConnection(new LdapDirectoryIdentifier(new[] { "ldap1.local", "ldap2.local" }, 389, false, false));
            DotNetCoreProfiler.QTsk(313, ldap);
            using var byDefault = new LdapConnection(new LdapDirectoryIdentifier((string)null));
            DotNetCoreProfiler.QTsk(313, byDefault);
            // Both servers are joined with " | ", and an identifier built from a null server
            // yields a single space.
            Assert.Equal(new[] { new[] { "mLServer", "ldap1.local | ldap2.local" }, new[] { "mLServer", " " } }, Agent.Since(mark));
        }
    }
}
