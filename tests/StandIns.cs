using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Xunit;

// The stand-ins hold one state for all tests, and the console is captured in some.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melravia.PureAccess.ADPod.Tests
{
    /// <summary>
    /// The stand-ins' data that the tests check against (stubs/ActiveDirectory/directory.ldif and
    /// stubs/PlatformStandIn/data.json), and what the platform stand-in has received.
    /// </summary>
    public static class StandIns
    {
        public const string StaffGuid = "d4f5f225-c0cd-5e21-b91d-cffb15cec647";
        public const string EngineeringGuid = "c1094688-6746-558a-9b73-7e906933be8e";
        public const long TenantId = 7;

        public static JsonNode Received()
        {
            var config = new LocalConfigDao().LocalConfig;
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(config.PAUsername + ":" + config.PAPassword)));
            return JsonNode.Parse(http.GetStringAsync(config.PAUrl + "/received").Result);
        }

        public static ADGroupMapping Groups(params string[] guids)
        {
            return new ADGroupMapping { AdGroupMapping = guids.Select((guid, i) => new ADGroupMap { ADGroupGUID = guid, PAGroupId = 101 + i, PAName = "Group " + i }).ToList() };
        }

        public static ADFieldMapping Fields(params string[] paFields)
        {
            return new ADFieldMapping { adFieldMapping = paFields.Select(field => new ADFieldMap { PAField = field, ADField = field }).ToList() };
        }

        /// <summary>
        /// Runs the action with the console captured and gives what it printed.
        /// </summary>
        public static string Console(Action action)
        {
            var before = System.Console.Out;
            var captured = new StringWriter();
            System.Console.SetOut(captured);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(before);
            }
            return captured.ToString();
        }
    }
}
