/*
 * Checks the sync rules with Moq mocks in place of the directory and the platform: mapping
 * validation, when FullSyncManager runs and what it does then, the poll manager's interval
 * defaults and update handling, how MainService keeps the next full-sync time, and how
 * PureAccessService chunks what it sends. The mocked configuration DAO hands out one config
 * object, so tests read what the code wrote through LocalConfig from it and count SaveLocalConfig
 * calls to see whether it was stored. xUnit builds a new instance per test, so mocks and config
 * start fresh.
 */
using System.Net;
using System.Reflection;
using Melravia.PureAccess.ADPod.Core;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.PureAccess;
using Moq;
using RestSharp;
using Xunit;
using static Melravia.PureAccess.ADPod.Tests.StandIns;

namespace Melravia.PureAccess.ADPod.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, with no server.
    /// </summary>
    public class RulesTests
    {
        private readonly LocalConfigEntity config = new LocalConfigEntity();
        private readonly Mock<ILocalConfigDao> configDao = new Mock<ILocalConfigDao>();
        private readonly Mock<IPureAccessFacade> pureAccess = new Mock<IPureAccessFacade>();
        private readonly Mock<IActiveDirectoryFacade> activeDirectory = new Mock<IActiveDirectoryFacade>();

        public RulesTests()
        {
            // LocalConfig always returns this object, so writes by the code under test show up in
            // config.
            configDao.Setup(dao => dao.LocalConfig).Returns(config);
        }

        [Fact]
        public void MappingsNeedAGroupAndBothNamesInAnyCase()
        {
            // Names match in any case here: "FirstName" and "lastname" pass. A mapping fails with
            // empty or null groups, without a last name, or with no field list.
            Assert.True(Validator.ValidateMappings(Groups("g"), Fields("FirstName", "lastname")));
            Assert.False(Validator.ValidateMappings(Groups(), Fields("firstName", "lastName")));
            Assert.False(Validator.ValidateMappings(null, Fields("firstName", "lastName")));
            Assert.False(Validator.ValidateMappings(Groups("g"), Fields("firstName")));
            Assert.False(Validator.ValidateMappings(Groups("g"), new ADFieldMapping()));
        }

        [Fact]
        public void FullSyncRunsOnlyWhenNamesAndGroupsAreMappedAndItIsDue()
        {
            var manager = new FullSyncManager(pureAccess.Object, activeDirectory.Object, configDao.Object) { RunInterval = 24 };
            // A positive dueInHours puts NextRunTime in the future; a negative one makes the run
            // due. The result holds the text the run writes.
            string Run(ADFieldMapping fields, ADGroupMapping groups, int dueInHours)
            {
                manager.UserFieldMappings = fields;
                manager.GroupMapping = groups;
                manager.NextRunTime = DateTime.Now.AddHours(dueInHours);
                return StandIns.Console(manager.RunInitial);
            }

            // Not yet due, so nothing runs; the Never check below covers this call as well as the
            // three unmapped ones.
            Run(Fields("firstName", "lastName"), Groups("g"), 1);
            Assert.Contains("Last Name Mapped: False, Group Mapping Mapped: True", Run(Fields("firstName"), Groups("g"), -1));
            Assert.Contains("Group Mapping Mapped: False", Run(Fields("firstName", "lastName"), Groups(), -1));
            // Unlike Validator, the manager wants exact case, so "FirstName" counts as unmapped.
            Assert.Contains("First Name Mapped: False", Run(Fields("FirstName", "lastName"), Groups("g"), -1));
            activeDirectory.Verify(ad => ad.GetAllUsersFromMappedGroups(It.IsAny<ADFieldMapping>(), It.IsAny<ADGroupMapping>(), It.IsAny<bool>()), Times.Never);

            activeDirectory.Setup(ad => ad.GetAllUsersFromMappedGroups(It.IsAny<ADFieldMapping>(), It.IsAny<ADGroupMapping>(), It.IsAny<bool>())).Returns(new List<SynchUser>());
            Run(Fields("firstName", "lastName"), Groups("g"), -1);
            activeDirectory.Verify(ad => ad.GetAllUsersFromMappedGroups(It.IsAny<ADFieldMapping>(), It.IsAny<ADGroupMapping>(), It.IsAny<bool>()), Times.Once);
            // With RunInterval 24 the next full sync lands 24 hours after the run; the 0.1-hour
            // window, six minutes, allows for the test's own time, and the upper bound holds
            // because the stored time was taken before this DateTime.Now.
            Assert.InRange(config.NextFullSync, DateTime.Now.AddHours(23.9), DateTime.Now.AddHours(24));
            configDao.Verify(dao => dao.SaveLocalConfig(), Times.Once);
        }

        [Fact]
        public void FullSyncSendsNothingWhenAGroupFailsAndSchedulesWhenNoUsersAreFound()
        {
            var manager = new FullSyncManager(pureAccess.Object, activeDirectory.Object, configDao.Object)
                { RunInterval = 24, UserFieldMappings = Fields("firstName", "lastName"), GroupMapping = Groups("g") };
            // The union query finds a user but the query for group "g" fails, and the run must
            // then send nothing at all.
            activeDirectory.Setup(ad => ad.GetAllUsersFromMappedGroups(It.IsAny<ADFieldMapping>(), It.IsAny<ADGroupMapping>(), It.IsAny<bool>())).Returns(new List<SynchUser> { new SynchUser() });
            activeDirectory.Setup(ad => ad.GetUsersFromGroup("g", It.IsAny<bool>())).Throws(new InvalidOperationException("directory busy"));

            // The failure's message reaches the output, and the config is not saved.
            Assert.Contains("directory busy", StandIns.Console(manager.RunInitial));
            pureAccess.Verify(pa => pa.SendUsersInitialFullSync(It.IsAny<IList<SynchUser>>(), It.IsAny<ADFieldMapping>()), Times.Never);
            configDao.Verify(dao => dao.SaveLocalConfig(), Times.Never);

            activeDirectory.Setup(ad => ad.GetAllUsersFromMappedGroups(It.IsAny<ADFieldMapping>(), It.IsAny<ADGroupMapping>(), It.IsAny<bool>())).Returns((IList<SynchUser>)null);
            activeDirectory.Setup(ad => ad.GetUsersFromGroup("g", It.IsAny<bool>())).Returns(new List<SynchUser>());
            // With no users at all the run still saves the config once, so the schedule moves on
            // even with nothing to send.
            manager.RunInitial();
            configDao.Verify(dao => dao.SaveLocalConfig(), Times.Once);
        }

        [Fact]
        public void PollFallsBackToDefaultIntervalsAndSendsOnlyWhatIsAsked()
        {
            // Zero and negative intervals fall back to 5 for polling and 24 for full syncs, and
            // these are written to config.
            pureAccess.Setup(pa => pa.GetADConfiguration()).Returns(new ADConfiguration { PollInterval = 0, SynchInterval = -1 });
            pureAccess.Setup(pa => pa.GetFieldMapping()).Returns(new ADFieldMapping { Update = true });
            pureAccess.Setup(pa => pa.GetGroupMapping()).Returns(new ADGroupMapping { Update = false });
            var fields = new List<string> { "givenName" };
            activeDirectory.Setup(ad => ad.GetADFields()).Returns(fields);

            new PureAccessPollManager(pureAccess.Object, activeDirectory.Object, configDao.Object).Run();

            Assert.Equal(5, config.PollInterval);
            Assert.Equal(24, config.SynchInterval);
            // Only the field mapping asks for an update, so only fields are sent, and it is the
            // very list from the directory, as Moq matches a List by reference.
            pureAccess.Verify(pa => pa.SaveADFields(fields), Times.Once);
            pureAccess.Verify(pa => pa.SaveAdGroups(It.IsAny<ADGroupsResult>()), Times.Never);
        }

        [Fact]
        public void NextFullSyncIsKeptUntilTheIntervalChanges()
        {
            var service = new MainService();
            var adConfiguration = new ADConfiguration { SynchInterval = 24 };
            // The fields and method are private and found by name; after a rename GetField or
            // GetMethod gives null and the test fails with a NullReferenceException.
            typeof(MainService).GetField("adConfiguration", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, adConfiguration);
            typeof(MainService).GetField("localConfigManager", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, configDao.Object);
            var setNextFullSyncTime = typeof(MainService).GetMethod("SetNextFullSyncTime", BindingFlags.NonPublic | BindingFlags.Instance);
            var saved = DateTime.Now.AddHours(5);
            config.NextFullSync = saved;
            var manager = new FullSyncManager(null, null, null) { RunInterval = 24 };

            // RunInterval and SynchInterval are both 24, so the saved time, five hours ahead, is
            // kept.
            setNextFullSyncTime.Invoke(service, new object[] { manager });
            Assert.Equal(saved, manager.NextRunTime);

            // Once RunInterval (0) differs from SynchInterval (24), the manager takes 24, is
            // rescheduled 24 hours from now, and that time is written back to config.
            manager.RunInterval = 0;
            setNextFullSyncTime.Invoke(service, new object[] { manager });
            Assert.Equal(24, manager.RunInterval);
            Assert.InRange(manager.NextRunTime, DateTime.Now.AddHours(23.9), DateTime.Now.AddHours(24));
            Assert.Equal(manager.NextRunTime, config.NextFullSync);
        }

        [Fact]
        public void ChunksShareOneRequestAndFlagTheirEnds()
        {
            var dao = new Mock<IPureAccessDao>();
            var userChunks = new List<(int Count, bool Complete, string RequestUUID)>();
            dao.Setup(d => d.SendUsersInitialFullSync(It.IsAny<List<Dictionary<string, string>>>(), TenantId, It.IsAny<bool>(), It.IsAny<string>()))
                .Callback<List<Dictionary<string, string>>, long, bool, string>((users, tenant, complete, uuid) => userChunks.Add((users.Count, complete, uuid)));
            var groupChunks = new List<bool>();
            dao.Setup(d => d.SaveAdGroups(It.IsAny<string>(), TenantId, It.IsAny<bool>()))
                .Callback<string, long, bool>((groups, tenant, first) => groupChunks.Add(first));
            var service = new PureAccessService(new Lazy<IPureAccessDao>(() => dao.Object));

            // 1001 users go out as 500, 500 and 1; only the last is marked complete and all three
            // carry one request UUID.
            service.SendUsersInitialFullSync(Enumerable.Range(0, 1001).Select(i => new SynchUser()).ToList(), Fields(), TenantId);
            Assert.Equal(new[] { 500, 500, 1 }, userChunks.Select(chunk => chunk.Count));
            Assert.Equal(new[] { false, false, true }, userChunks.Select(chunk => chunk.Complete));
            Assert.Single(userChunks.Select(chunk => chunk.RequestUUID).Distinct());

            userChunks.Clear();
            // An empty list still sends one chunk with zero users, marked complete.
            service.SendUsersInitialFullSync(new List<SynchUser>(), Fields(), TenantId);
            Assert.Equal(new[] { (0, true) }, userChunks.Select(chunk => (chunk.Count, chunk.Complete)));

            service.SaveAdGroups(new ADGroupsResult { Success = true, Groups = Enumerable.Range(0, 501).Select(i => new ADGroup()).ToList() }, TenantId);
            service.SaveAdGroups(new ADGroupsResult { Success = false, Message = "down" }, TenantId);
            // Across both calls the DAO sees two group chunks, only the first flagged as first.
            Assert.Equal(new[] { true, false }, groupChunks);
        }

        [Fact]
        public void ConfigurationIsNullWhenThePlatformHasNone()
        {
            var dao = new Mock<IPureAccessDao>();
            dao.Setup(d => d.GetADConfiguration(TenantId)).Returns(new RestResponse { StatusCode = HttpStatusCode.NotFound });
            // A 404 from the DAO gives null, the answer the web service gives when its data file
            // has no configuration.
            Assert.Null(new PureAccessService(new Lazy<IPureAccessDao>(() => dao.Object)).GetADConfiguration(TenantId));
        }
    }
}
