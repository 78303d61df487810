/*
 * Calls AdApi's XML searches and parses each reply with LINQ to XML, checking entry order,
 * objectType, dn and attribute values. The helpers reduce a reply to its searchResultEntry
 * elements and to one attribute's values. The constants hold the DNs the assertions compare
 * against. Each test makes its own AdApi, so a resolve flag set in one test cannot reach another.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using AdApiCOM;
using Xunit;

namespace AdApiCOM.Tests
{
    /// <summary>
    /// The directory jobs, against the sample directory of stubs/dc.sh.
    /// </summary>
    public class DirectoryTests
    {
        const string Sales = "OU=Sales,DC=example,DC=com";
        const string Alice = "CN=Alice Smith,OU=Sales,DC=example,DC=com";
        const string SalesTeam = "CN=Sales Team,OU=Sales,DC=example,DC=com";
        const string Vpn = "CN=Remote Access (VPN),OU=Global,DC=example,DC=com";
        const string AllStaff = "CN=All Staff,OU=Global,DC=example,DC=com";

        /// <summary>
        /// Takes only searchResultEntry children of the root, so a reply holding just a searchError
        /// gives an empty array.
        /// </summary>
        static XElement[] Entries(string xml)
        {
            return XDocument.Parse(xml).Root.Elements("searchResultEntry").ToArray();
        }

        /// <summary>
        /// Single throws when the named attr is absent or repeated, so a missing attribute fails
        /// the test instead of giving an empty array.
        /// </summary>
        static string[] Values(XElement entry, string name)
        {
            return entry.Elements("attr").Single(a => (string)a.Attribute("name") == name).Elements("value").Select(v => v.Value).ToArray();
        }

        [Fact]
        public void FindResultsXmlSearchesTheWholeDomain()
        {
            IAdApi api = new AdApi();
            // Assert.Single fails unless the filter matched exactly one entry, and then returns
            // it.
            XElement alice = Assert.Single(Entries(api.findResultsXml("(sAMAccountName=alice)")));
            Assert.Equal("user", (string)alice.Attribute("objectType"));
            Assert.Equal(Alice, (string)alice.Attribute("dn"));
            Assert.NotEqual(Guid.Empty, Guid.Parse((string)alice.Attribute("objectGUID")));
            Assert.Equal(new[] { "alice@example.com" }, Values(alice, "mail"));
            // memberOf is sorted first, so the server's value order does not matter; the two
            // constants are already in sorted order.
            Assert.Equal(new[] { Vpn, SalesTeam }, Values(alice, "memberOf").OrderBy(v => v));
        }

        [Fact]
        public void GetChildItemsXmlListsUsersAndGroupsSortedByName()
        {
            IAdApi api = new AdApi();
            XElement[] entries = Entries(api.getChildItemsXml(Sales));
            // The group comes after the lowercase user names, which only a comparison that ignores
            // case gives: ordinally "Sales Team" would come before "bob".
            Assert.Equal(new[] { Alice, "CN=bob,OU=Sales,DC=example,DC=com", "CN=carol,OU=Sales,DC=example,DC=com", "CN=dave,OU=Sales,DC=example,DC=com", SalesTeam },
                entries.Select(e => (string)e.Attribute("dn")));
            Assert.Equal(new[] { "user", "user", "user", "user", "group" }, entries.Select(e => (string)e.Attribute("objectType")));
            Assert.Equal(new[] { "555-0101" }, Values(entries[0], "telephoneNumber"));
            Assert.Equal(new[] { "514" }, Values(entries[1], "userAccountControl"));
            Assert.Equal(new[] { "Everyone in sales" }, Values(entries[4], "description"));
            // Only the member count is checked, so their order is free.
            Assert.Equal(2, Values(entries[4], "member").Length);
        }

        [Fact]
        public void GetChildItemsAuthenticatedXmlBindsWithTheCredentialsOrReturnsTheError()
        {
            IAdApi api = new AdApi();
            // A successful bind must give exactly the same XML as the anonymous listing.
            Assert.Equal(api.getChildItemsXml(Sales), api.getChildItemsAuthenticatedXml(Sales, "EXAMPLE\\alice", "Passw0rd-1"));

            XElement wrong = XDocument.Parse(api.getChildItemsAuthenticatedXml(Sales, "EXAMPLE\\nobody", "wrong")).Root.Element("searchError");
            // The code is written as lowercase hex with a 0x prefix, and the error names the path
            // that was searched.
            Assert.Equal("0x8007052e", (string)wrong.Attribute("searchErrorCode"));
            Assert.Equal(Sales, (string)wrong.Attribute("searchPath"));

            string missing = "OU=Nowhere,DC=example,DC=com";
            // Good credentials with a missing DN must give a different code from a failed bind, so
            // the two failures can be told apart.
            XElement notFound = XDocument.Parse(api.getChildItemsAuthenticatedXml(missing, "EXAMPLE\\alice", "Passw0rd-1")).Root.Element("searchError");
            Assert.Equal("0x80072030", (string)notFound.Attribute("searchErrorCode"));
        }

        [Fact]
        public void ResolveReferencesAppendsEveryGroupAboveTheFoundUsers()
        {
            IAdApi api = new AdApi();
            // The baseline is taken before any setResolveReferences call and must lack both
            // groups.
            string[] plain = Entries(api.getChildItemsXml(Sales)).Select(e => (string)e.Attribute("dn")).ToArray();
            Assert.DoesNotContain(Vpn, plain);
            Assert.DoesNotContain(AllStaff, plain);

            api.setResolveReferences(true);
            XElement[] resolved = Entries(api.getChildItemsXml(Sales));
            // Concat makes the check order-sensitive: the plain entries keep their order and
            // exactly the two groups follow, in this order.
            Assert.Equal(plain.Concat(new[] { Vpn, AllStaff }), resolved.Select(e => (string)e.Attribute("dn")));
            Assert.Equal("group", (string)resolved.Last().Attribute("objectType"));
        }
    }
}
