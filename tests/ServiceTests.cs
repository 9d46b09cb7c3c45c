using Melravia.PureAccess.ADPod.Core;
using Melravia.PureAccess.ADPod.Data;
using Newtonsoft.Json;
using Xunit;
using static Melravia.PureAccess.ADPod.Tests.StandIns;

namespace Melravia.PureAccess.ADPod.Tests
{
    /// <summary>
    /// The whole service, started as the program starts it, against both stand-ins.
    /// </summary>
    public class ServiceTests
    {
        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 120 times at 500 ms, about a minute, then asserts so that a timeout
            // fails the test.
            for (int i = 0; i < 120 && !condition(); i++)
                Thread.Sleep(500);
            Assert.True(condition());
        }

        /// <summary>
        /// Starts the service, waits for the condition, then stops it and waits for its loop to end.
        /// </summary>
        private static void RunUntil(Func<bool> condition)
        {
            var service = new MainService();
            var thread = new Thread(service.Start);
            thread.Start();
            WaitFor(condition);
            service.Stop();
            thread.Join();
        }

        [Fact]
        public void CyclesSendFieldsGroupsAndTheFullSyncWhichWaitsAfterARestart()
        {
            var settings = new LocalConfigDao();
            // MinValue makes the full sync due on the first cycle.
            settings.LocalConfig.NextFullSync = DateTime.MinValue;
            settings.SaveLocalConfig();
            var dao = new Creator().Create<IPureAccessDao>();
            dao.UpdateFields();
            dao.UpdateGroups();
            dao.UpdateConfig();
            // Counting chunks beforehand lets the checks read only the chunk this run adds, at
            // index chunks.
            int chunks = Received()["fullSyncChunks"].AsArray().Count;

            RunUntil(() => Received()["fullSyncChunks"].AsArray().Count > chunks);

            var received = Received();
            Assert.Contains("givenName", received["fields"].AsArray().Select(field => (string)field));
            Assert.Contains(StaffGuid, received["groups"].AsArray().Select(group => (string)group["ObjectGUID"]));
            var users = received["fullSyncChunks"][chunks]["adUserList"].AsArray()
                .Select(user => (string)user["username"] + JsonConvert.DeserializeObject<Dictionary<long, string>>((string)user["groups"]).Count).ToArray();
            Assert.Equal(new[] { "alice1", "bob1", "carol2", "carol2" }, users.OrderBy(user => user));
            // After a full sync, the next one is scheduled about a day ahead.
            Assert.True(new LocalConfigDao().LocalConfig.NextFullSync > DateTime.Now.AddHours(23));

            dao.UpdateFields();
            RunUntil(() => !new Creator().Create<Service.PureAccess.IPureAccessService>().GetFieldMapping(TenantId).Update);
            // Exactly one more chunk shows the restart sent fields but waited for NextFullSync.
            Assert.Equal(chunks + 1, Received()["fullSyncChunks"].AsArray().Count);
        }

        [Theory]
        [InlineData("PAPassword", "", "Local Configuration: INVALID")]
        [InlineData("PAPassword", "wrong", "Pure Access Connection: INVALID")]
        [InlineData("ADDomain", "127.0.0.1:1", "Active Directory Connection: INVALID")]
        public void StartEndsWhenACheckFails(string setting, string value, string line)
        {
            string original = Environment.GetEnvironmentVariable("ADPOD_SETTINGS");
            string changed = Path.GetTempFileName();
            var config = new LocalConfigDao().LocalConfig;
            // Reflection sets the named property, so one theory covers each check.
            typeof(Entity.LocalConfigEntity).GetProperty(setting).SetValue(config, value);
            File.WriteAllText(changed, JsonConvert.SerializeObject(config));
            Environment.SetEnvironmentVariable("ADPOD_SETTINGS", changed);
            try
            {
                // Start is called on this thread and must return by itself once a check fails.
                Assert.Contains(line, StandIns.Console(() => new MainService().Start()));
            }
            finally
            {
                // Restored in finally so later tests read the real settings.
                Environment.SetEnvironmentVariable("ADPOD_SETTINGS", original);
                File.Delete(changed);
            }
        }
    }
}
