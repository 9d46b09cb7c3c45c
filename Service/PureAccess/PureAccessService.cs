using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Newtonsoft.Json;
using RestSharp;

namespace Melravia.PureAccess.ADPod.Service.PureAccess
{
    /// <summary>
    /// Turns the platform DAO's JSON into entities and back. The DAO signs in when it is created,
    /// so it is created at the first call, after the service has checked its settings.
    /// </summary>
    public class PureAccessService : IPureAccessService
    {
        private const int CHUNK_SIZE = 500;
        private readonly Lazy<IPureAccessDao> pureAccessDao;

        public PureAccessService(Lazy<IPureAccessDao> pureAccessDao)
        {
            this.pureAccessDao = pureAccessDao;
        }

        private IPureAccessDao Dao
        {
            get { return this.pureAccessDao.Value; }
        }

        /// <summary>
        /// False when the sign-in is refused, including the DAO's refusal to be created.
        /// </summary>
        public bool Authenticate()
        {
            try
            {
                return this.Dao.SetRequestTokens();
            }
            catch (Exception ex)
            {
                LogUtil.Error("Pure Access Authentication Failed", ex.GetBaseException());
                return false;
            }
        }

        public Tenant GetTenant()
        {
            return JsonConvert.DeserializeObject<Tenant>(this.Dao.GetTenant().Content);
        }

        /// <summary>
        /// Null when the platform holds no configuration for the tenant (404).
        /// </summary>
        public ADConfiguration GetADConfiguration(long tenantId)
        {
            var response = this.Dao.GetADConfiguration(tenantId);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ADConfiguration>(response.Content);
        }

        public IRestResponse SendUsersPartialSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId)
        {
            return this.Dao.SendUsersPartialSync(JsonConvert.SerializeObject(MapUsers(users, mapping)), tenantId);
        }

        public IRestResponse SendUsersFullSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId)
        {
            return this.SendUsersInitialFullSync(users, mapping, tenantId);
        }

        /// <summary>
        /// Sends the users in chunks that share one requestUUID; only the last is marked complete.
        /// </summary>
        public IRestResponse SendUsersInitialFullSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId)
        {
            string requestUUID = Guid.NewGuid().ToString();
            return SendInChunks(MapUsers(users, mapping), (chunk, isFirst, isLast) =>
                this.Dao.SendUsersInitialFullSync(chunk, tenantId, isLast, requestUUID));
        }

        /// <summary>
        /// Sends the groups in chunks, the first flagged; a failed directory read is not sent.
        /// </summary>
        public IRestResponse SaveAdGroups(ADGroupsResult groups, long tenantId)
        {
            if (groups == null || !groups.Success)
            {
                LogUtil.Error("AD groups not sent: " + groups?.Message);
                return null;
            }
            return SendInChunks(groups.Groups, (chunk, isFirst, isLast) =>
                this.Dao.SaveAdGroups(JsonConvert.SerializeObject(chunk), tenantId, isFirst));
        }

        public IRestResponse SaveADFields(IList<string> attributes, long tenantId)
        {
            return this.Dao.SaveADFields(JsonConvert.SerializeObject(attributes), tenantId);
        }

        public IRestResponse SaveADGroupFields(IList<string> attributes)
        {
            return this.Dao.SaveADGroupFields(JsonConvert.SerializeObject(attributes));
        }

        public ADFieldMapping GetFieldMapping(long tenantId)
        {
            return JsonConvert.DeserializeObject<ADFieldMapping>(this.Dao.GetFieldMapping(tenantId).Content);
        }

        public ADGroupMapping GetGroupMapping(long tenantId)
        {
            return JsonConvert.DeserializeObject<ADGroupMapping>(this.Dao.GetGroupMapping(tenantId).Content);
        }

        public IRestResponse SendMessageToPureAccess(string message)
        {
            return this.Dao.SendMessageToPureAccess(message);
        }

        /// <summary>
        /// Each user as PA field to the first value of its mapped AD attribute (null when the user
        /// has none), with its groups as JSON under "groups".
        /// </summary>
        private static List<Dictionary<string, string>> MapUsers(IList<SynchUser> users, ADFieldMapping mapping)
        {
            return users.Select(user =>
            {
                var fields = new Dictionary<string, string>();
                foreach (var map in mapping.adFieldMapping)
                {
                    var values = user.BaseUser.Properties[map.ADField];
                    fields[map.PAField] = values.Count > 0 ? Convert.ToString(values[0]) : null;
                }
                fields["groups"] = JsonConvert.SerializeObject(user.Groups);
                return fields;
            }).ToList();
        }

        /// <summary>
        /// Calls send once for each CHUNK_SIZE items, and once with none for an empty list, so the
        /// last call always says it is the last. Gives the last response.
        /// </summary>
        private static IRestResponse SendInChunks<T>(IList<T> items, Func<List<T>, bool, bool, IRestResponse> send)
        {
            IRestResponse response = null;
            int offset = 0;
            do
            {
                var chunk = items.Skip(offset).Take(CHUNK_SIZE).ToList();
                response = send(chunk, offset == 0, offset + CHUNK_SIZE >= items.Count);
                offset += CHUNK_SIZE;
            } while (offset < items.Count);
            return response;
        }
    }
}
