/*
 * Runs the platform service, DAO and facade that Creator builds against the web service in
 * Program.cs. That service checks basic credentials on each request, serves tenant, configuration
 * and mappings from its data file, and keeps everything posted to it while it runs. Tests read
 * that record through Received(); as it also holds what earlier tests posted, assertions take the
 * last chunk, partial sync or message.
 */
using Melravia.PureAccess.ADPod.Core;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.ActiveDirectory;
using Melravia.PureAccess.ADPod.Service.PureAccess;
using Xunit;
using static Melravia.PureAccess.ADPod.Tests.StandIns;

namespace Melravia.PureAccess.ADPod.Tests
{
    /// <summary>
    /// The platform service and facade as Creator joins them, against the platform stand-in.
    /// </summary>
    public class PlatformTests
    {
        private readonly Creator creator = new Creator();

        private IPureAccessService Service => creator.Create<IPureAccessService>();

        [Fact]
        public void SignInSucceedsOnlyWithTheRightPassword()
        {
            Assert.True(creator.Create<IPureAccessFacade>().TestConnection());

            // A separate Creator keeps the wrong password from reaching the shared one. The web
            // service answers 401 to any other Authorization header, so Authenticate gives false
            // and creating the DAO throws; GetBaseException reaches the innermost exception, which
            // holds the sign-in message.
            var refused = new Creator();
            refused.Create<ILocalConfigDao>().LocalConfig.PAPassword = "wrong";
            Assert.False(refused.Create<IPureAccessService>().Authenticate());
            var failure = Assert.ThrowsAny<Exception>(() => refused.Create<IPureAccessDao>());
            Assert.Equal("Pure Access Authentication Failed", failure.GetBaseException().Message);
        }

        [Fact]
        public void ReadsTenantConfigurationAndMappings()
        {
            var facade = creator.Create<IPureAccessFacade>();
            // These values must match the data file the web service reads at start.
            Assert.Equal(TenantId, Service.GetTenant().Id);
            Assert.Equal(24, facade.GetADConfiguration().SynchInterval);
            Assert.Contains(facade.GetFieldMapping().adFieldMapping, map => map.PAField == "lastName" && map.ADField == "sn");
            Assert.Contains(facade.GetGroupMapping().AdGroupMapping, map => map.PAGroupId == 101 && map.ADGroupGUID == StaffGuid);
        }

        [Fact]
        public void UpdateCallsSetTheFlagsAndWhatTheyAskForClearsThem()
        {
            var dao = creator.Create<IPureAccessDao>();
            dao.UpdateFields();
            dao.UpdateGroups();
            dao.UpdateConfig();
            // Each update endpoint sets the Update flag of its part of the data, and the getters
            // read it straight back.
            Assert.True(Service.GetFieldMapping(TenantId).Update);
            Assert.True(Service.GetGroupMapping(TenantId).Update);
            Assert.True(Service.GetADConfiguration(TenantId).Update);

            // Saving fields and groups clears their flags; the configuration flag clears only on a
            // full-sync chunk marked complete, which an empty user list still sends as a single
            // chunk.
            Service.SaveADFields(new[] { "givenName", "sn" }, TenantId);
            Service.SaveAdGroups(creator.Create<IActiveDirectoryService>().GetAllGroups(false), TenantId);
            Service.SendUsersFullSync(new List<Entity.ActiveDirectory.SynchUser>(), Fields("firstName"), TenantId);
            Assert.False(Service.GetFieldMapping(TenantId).Update);
            Assert.False(Service.GetGroupMapping(TenantId).Update);
            Assert.False(Service.GetADConfiguration(TenantId).Update);
        }

        [Fact]
        public void SendsUsersGroupsFieldsAndMessages()
        {
            var users = creator.Create<IActiveDirectoryService>().GetUsersFromGroup(EngineeringGuid, false);
            // Group 102 gives the chunk a groups value, sent as a JSON object inside a string.
            users[0].Groups.Add(102, "Engineering");
            var mapping = new ADFieldMapping { adFieldMapping = new List<ADFieldMap> { new ADFieldMap { PAField = "lastName", ADField = "sn" }, new ADFieldMap { PAField = "phone", ADField = "telephoneNumber" } } };

            Service.SendUsersFullSync(users, mapping, TenantId);
            Service.SendUsersPartialSync(users, mapping, TenantId);
            Service.SaveADGroupFields(new[] { "cn", "member" });
            Service.SendMessageToPureAccess("hello & goodbye");

            var received = Received();
            var chunk = received["fullSyncChunks"].AsArray().Last();
            Assert.True((bool)chunk["isFullSyncComplete"]);
            Assert.Equal("Chen", (string)chunk["adUserList"][0]["lastName"]);
            // phone maps to telephoneNumber, which gives no value for this user, so the field is
            // absent or null.
            Assert.Null(chunk["adUserList"][0]["phone"]);
            Assert.Equal("{\"102\":\"Engineering\"}", (string)chunk["adUserList"][0]["groups"]);
            var partial = received["partialSyncs"].AsArray().Last();
            // The partial sync goes as form fields, so the tenant id arrives as the string "7".
            Assert.Equal("7", (string)partial["tenantId"]);
            Assert.Equal("Chen", (string)partial["users"][0]["lastName"]);
            Assert.Equal("member", (string)received["groupFields"][1]);
            // The ampersand must be percent-encoded in the form body, or ParseQuery would cut the
            // message at it.
            Assert.Equal("hello & goodbye", (string)received["messages"].AsArray().Last());
        }
    }
}
