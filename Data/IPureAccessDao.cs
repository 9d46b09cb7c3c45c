/*
 * Contract for the REST client to the remote service: it builds requests, runs an authentication
 * ping, pushes AD groups, fields and users, and fetches configuration and mappings, with each call
 * returning the raw RestSharp response.
 */
namespace Melravia.PureAccess.ADPod.Data
{
    using System.Collections.Generic;
    using RestSharp;

    public interface IPureAccessDao
    {
        RestRequest GenerateRequest(string restEndPoint, Dictionary<string, string> parameters, Method method);

        // Updates AD groups in PA.
        IRestResponse UpdateGroups();

        // Updates AD fields in PA.
        IRestResponse UpdateFields();

        // updates the domain related config in PA.
        IRestResponse UpdateConfig();

        // gets tenant assoc with user
        IRestResponse GetTenant();

        /// <summary>
        /// Reports whether the authentication ping answered successfully, as a boolean rather than
        /// by throwing.
        /// </summary>
        bool SetRequestTokens();

        IRestResponse GetADConfiguration(long tenantId);

        /// <summary>
        /// groups is an already-serialized string that can arrive in chunks, with the first chunk
        /// flagged.
        /// </summary>
        IRestResponse SaveAdGroups(string groups, long tenantId, bool isFirstGroupChunk);

        IRestResponse SaveADFields(string fields, long tenantId);

        IRestResponse SaveADGroupFields(string fields);

        IRestResponse GetFieldMapping(long tenantId);

        IRestResponse GetGroupMapping(long tenantId);

        IRestResponse SendUsersPartialSync(string userListJson, long tenantId);

        IRestResponse SendUsersInitialFullSync(
            List<Dictionary<string, string>> userListJson,
            long tenantId,
            bool fullSyncComplete,
            string requestUUID);

        IRestResponse SendMessageToPureAccess(string message);
    }
}
