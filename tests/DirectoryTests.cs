/*
 * Runs the directory service that Creator builds against a live LDAP directory and checks it by
 * its results: connection tests, schema attribute lists, group listing, group membership, user
 * queries, the change query and the static searcher helpers. xUnit makes a new instance, and so a
 * new Creator, for each test. Expected accounts, names, DNs and counts are those of the directory
 * the tests run against. Accounts turns results into sorted account names, so comparisons ignore
 * the order the server returns.
 */
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using Melravia.PureAccess.ADPod.Core;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.ActiveDirectory;
using Xunit;
using static Melravia.PureAccess.ADPod.Tests.StandIns;

namespace Melravia.PureAccess.ADPod.Tests
{
    /// <summary>
    /// The directory service as Creator joins it, against the Active Directory stand-in.
    /// </summary>
    public class DirectoryTests
    {
        private readonly Creator creator = new Creator();

        /// <summary>
        /// Both properties ask Creator again on each use, and the connection test expects a change
        /// made through Config to reach the next Service call.
        /// </summary>
        private IActiveDirectoryService Service => creator.Create<IActiveDirectoryService>();
        private LocalConfigEntity Config => creator.Create<ILocalConfigDao>().LocalConfig;

        private static string[] Accounts(IEnumerable<SynchUser> users) => Accounts(users.Select(user => user.BaseUser));

        /// <summary>
        /// A result without sAMAccountName gets an empty collection from the indexer, so [0] throws
        /// rather than giving null.
        /// </summary>
        private static string[] Accounts(IEnumerable<SearchResult> users) =>
            users.Select(user => user.Properties["sAMAccountName"][0].ToString()).OrderBy(name => name).ToArray();

        [Fact]
        public void ConnectionTestsAskTheDirectory()
        {
            Assert.True(Service.TestHostOrIpConnection().Success);
            Assert.True(Service.TestConnection().Success);

            string password = Config.ADPassword;
            Config.ADPassword = "wrong";
            var refused = Service.TestHostOrIpConnection();
            Assert.False(refused.Success);
            Assert.Contains("credential", refused.Message);
            Assert.False(Service.TestConnection().Success);

            // The password is restored before the domain changes, so the last failure comes from
            // the address alone and its message must name an unavailable server, not credentials.
            Config.ADPassword = password;
            // Read as host[:port], as the searcher path below uses it, this is port 1 on the
            // loopback address, where the test expects no server to answer.
            Config.ADDomain = "127.0.0.1:1";
            var down = Service.TestHostOrIpConnection();
            Assert.False(down.Success);
            Assert.Contains("unavailable", down.Message);
        }

        [Fact]
        public void SchemaAttributesIncludeTheSuperclasses()
        {
            // objectClass is defined on the top class rather than on user, so finding it shows
            // that the list takes in the superclasses.
            var userAttributes = Service.GetAllSchemaAttributes();
            Assert.Contains("userPrincipalName", userAttributes);
            Assert.Contains("givenName", userAttributes);
            Assert.Contains("sn", userAttributes);
            Assert.Contains("objectClass", userAttributes);

            // givenName missing here shows that each list follows its own class.
            var groupAttributes = Service.GetAllGroupSchemaAttributes();
            Assert.Contains("member", groupAttributes);
            Assert.DoesNotContain("givenName", groupAttributes);
        }

        [Fact]
        public void BothGroupPathsGiveTheSameGroups()
        {
            var searched = Service.GetAllGroups(false);
            var principals = Service.GetAllGroups(true);
            Assert.True(searched.Success && principals.Success);

            // Each key joins GUID, name and DN, so both paths must agree on all three; sorting
            // makes the order each path returns irrelevant.
            string[] Keys(ADGroupsResult result) => result.Groups.Select(g => g.ObjectGUID + "|" + g.Name + "|" + g.DistinguishedName).OrderBy(k => k).ToArray();
            Assert.Equal(Keys(searched), Keys(principals));
            Assert.Contains(StaffGuid + "|Staff|cn=Staff,ou=Groups,dc=corp,dc=melravia,dc=test", Keys(searched));
            Assert.Equal(3, searched.Groups.Count);
        }

        [Fact]
        public void GroupMembersAreDirectOrNestedAndAnUnknownGroupHasNone()
        {
            // With the flag false Staff gives alice and bob; true adds carol, a member reached
            // through a nested group. An unknown GUID gives null, not an empty list.
            Assert.Equal(new[] { "alice", "bob" }, Accounts(Service.GetUsersFromGroup(StaffGuid, false)));
            Assert.Equal(new[] { "alice", "bob", "carol" }, Accounts(Service.GetUsersFromGroup(StaffGuid, true)));
            Assert.Null(Service.GetUsersFromGroup(Guid.NewGuid().ToString(), false));
        }

        [Fact]
        public void UserQueriesReturnTheDirectorysUsers()
        {
            var mapped = Service.GetAllUsersFromMappedGroups(null, Groups(StaffGuid, EngineeringGuid), false);
            Assert.Equal(new[] { "alice", "bob", "carol" }, Accounts(mapped));

            var carol = Service.GetUserByDistinguishedName("cn=Carol Chen,ou=People,dc=corp,dc=melravia,dc=test");
            Assert.Equal("carol@corp.melravia.test", carol.Properties["mail"][0]);

            Assert.Equal(new[] { "alice", "bob", "carol", "dave", "svc-adpod" }, Accounts(Service.GetAllUsersForFullSync()));
            // ExecuteLDAPQuery sends the filter as written; sn=Berg matches bob alone.
            Assert.Equal(new[] { "bob" }, Accounts(Service.ExecuteLDAPQuery("(&(objectCategory=user)(sn=Berg))")));
        }

        [Fact]
        public void ChangeQueryEndsInTheServersRefusalOfDirSync()
        {
            // The directory refuses with unavailableCriticalExtension, the LDAP result for a
            // critical control the server does not support, so both change calls end in this
            // exception; an empty cookie changes nothing.
            var refusal = Assert.Throws<DirectoryOperationException>(() => Service.TestGetChangesFromAD(null));
            Assert.Equal(ResultCode.UnavailableCriticalExtension, refusal.Response.ResultCode);
            Assert.Throws<DirectoryOperationException>(() => Service.GetChangesFromAD(new[] { "cn" }, new byte[0]));
        }

        [Fact]
        public void SearcherFiltersMatchTheStoredGuidAndEscapeValues()
        {
            // The path has no base DN, so the search starts at the server's default naming
            // context.
            var searcher = new DirectorySearcher(new DirectoryEntry("LDAP://" + Config.ADDomain, Config.ADUsername, Config.ADPassword));
            var staff = ActiveDirectorySearcher.GetGroup(searcher, StaffGuid);
            // objectGUID comes back as raw bytes in Guid.ToByteArray order, so the stored string
            // GUID matches the directory's value byte for byte.
            Assert.Equal(new Guid(StaffGuid).ToByteArray(), (byte[])staff.Properties["objectGUID"][0]);

            // Put into the filter unescaped, "*" would match every account; a null result shows it
            // is sent as a literal asterisk.
            Assert.Null(ActiveDirectorySearcher.GetUser(searcher, "*"));
            Assert.NotNull(ActiveDirectorySearcher.GetUser(searcher, Config.ADUsername));
            Assert.Equal(new[] { "alice", "bob" }, Accounts(ActiveDirectorySearcher.GetUsersFromGroup(searcher, StaffGuid).Cast<SearchResult>()));
        }
    }
}
