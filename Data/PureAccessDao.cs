/*
 * Calls the remote service over REST with RestSharp, using basic authentication taken from the
 * local configuration. The constructor pings the authentication endpoint and creates no instance
 * unless the answer is 200. It then starts a five-minute timer that repeats the ping. Each public
 * call builds its request with GenerateRequest, sends it through ExecuteRequest on a fresh client
 * and checks it with IsResponseSuccess. Any answer other than 200 becomes a thrown exception that
 * carries the response body and RestSharp's transport error.
 */
namespace Melravia.PureAccess.ADPod.Data
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Net;
    using RestSharp;
    using RestSharp.Authenticators;
    using Common;
    using Common.Exceptions;
    using Melravia.PureAccess.ADPod.Entity;
    using Melravia.PureAccess.ADPod.Data.Requests;
    public class PureAccessDao: IPureAccessDao
    {
        /// <summary>
        /// This is the timer interval in milliseconds: 300000 / 1000 = 300 seconds, which is five
        /// minutes.
        /// </summary>
        private const int FIVE_MINUTES = 300000;
        /// <summary>
        /// It is set on every request and every client, in milliseconds: 600000 ms is ten minutes
        /// before a call times out.
        /// </summary>
        private const int REQUEST_TIMEOUT = 600000;
        private readonly ILocalConfigDao localConfigDao;
        /// <summary>
        /// This is the prefix for every resource GenerateRequest builds. For example,
        /// "/saveADGroups" becomes "/api/v0/activedirectory/saveADGroups".
        /// </summary>
        private static string apiUrl = "/api/v0/activedirectory";

        public PureAccessDao(ILocalConfigDao localConfigDao)
        {
            this.localConfigDao = localConfigDao;
            // Authentication runs before the timer starts, so a failed first ping throws before
            // any timer exists.
            bool isAuthenticated = this.SetRequestTokens();
            if (!isAuthenticated) throw new Exception("Pure Access Authentication Failed");
            this.SetReAuthTimer();
        }

        /// <summary>
        /// Posts the body {update: true}. On failure it throws AuthException, unlike the two
        /// sibling update methods, which throw a plain Exception.
        /// </summary>
        public IRestResponse UpdateGroups()
        {
            var request = this.GenerateRequest("/updateADGroups", Method.POST);
            var updateRequest = new ActiveDirectoryUpdateRequest();
            updateRequest.update = true;
            request.AddJsonBody(updateRequest);
            var groupResponse = this.ExecuteRequest(request);
            if (!this.IsResponseSuccess(groupResponse))
            {
                // The response body is appended right after the message with no separator.
                // RestSharp's ErrorException, if there is one, becomes the inner exception.
                throw new AuthException("Error updating groups" + groupResponse.Content, groupResponse.ErrorException);
            }

            return groupResponse;
        }

        public IRestResponse UpdateFields()
        {
            var request = this.GenerateRequest("/updateADFields", Method.POST);
            var updateRequest = new ActiveDirectoryUpdateRequest();
            updateRequest.update = true;
            request.AddJsonBody(updateRequest);
            var fieldsResponse = this.ExecuteRequest(request);
            if (!this.IsResponseSuccess(fieldsResponse))
            {
                throw new Exception("Error updating fields" + fieldsResponse.Content, fieldsResponse.ErrorException);
            }

            return fieldsResponse;
        }

        public IRestResponse UpdateConfig()
        {
            var request = this.GenerateRequest("/updateADConfig", Method.POST);
            var updateRequest = new ActiveDirectoryUpdateRequest();
            updateRequest.update = true;
            request.AddJsonBody(updateRequest);
            var configResponse = this.ExecuteRequest(request);
            if (!this.IsResponseSuccess(configResponse))
            {
                throw new Exception("Error updating config" + configResponse.Content, configResponse.ErrorException);
            }
            return configResponse;
        }

        public IRestResponse GetTenant()
        {
            var request = this.GenerateRequest("/getTenantForActiveDirectoryByUser",Method.GET);
            var response = this.ExecuteRequest(request);
            if (!this.IsResponseSuccess(response))
            {
                throw new Exception("Error getting tenant" + response.Content, response.ErrorException);
            }
            return response;
        }

        public IRestResponse GetADConfiguration(long tenantId)
        {
            var request = this.GenerateRequest("/getADConfigurationByTenantId", Method.GET);
            var response = this.ExecuteRequest(request);
            // A 404 is handed back instead of thrown, so the caller can tell a missing
            // configuration apart from a failed call.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return response;
            }
            if (!this.IsResponseSuccess(response))
            {
                throw new Exception("Error getting AD configuration for tenant" + response.Content, response.ErrorException);
            }
            return response;
        }

        public IRestResponse SendUsersPartialSync(string userListJson, long tenantId )
        {
            // Both values travel as request parameters rather than in a JSON body. The tenant id
            // is sent in its decimal text form.
            var parameters = new Dictionary<string, string>();
            parameters.Add("users", userListJson);
            parameters.Add("tenantId", tenantId.ToString());
            var request = this.GenerateRequest("/doADPartialSync", parameters, Method.POST);
            var response = this.ExecuteRequest(request);
            if(!this.IsResponseSuccess(response))
            {
                throw new Exception("Error performing the partial sync" + response.Content, response.ErrorException);
            }
            return response;
                    }

        public IRestResponse SendUsersInitialFullSync(
            List<Dictionary<string, string>> userList,
            long tenantId,
            bool isFullSyncComplete,
            string requestUUID
            )
        {
            // The user list, completion flag and request UUID go unchanged into a single JSON body
            // per call.
            var request = this.GenerateRequest("/doADFullSyncChunk", Method.POST);
            var body = new SendUsersInitialFullSyncRequest();
            body.isFullSyncComplete = isFullSyncComplete;
            body.adUserList = userList;
            body.requestUUID = requestUUID;
            request.AddJsonBody(body);
            var response = this.ExecuteRequest(request);
            if (!this.IsResponseSuccess(response))
            {
                throw new Exception("Error performing the initial full sync: " + response.Content, response.ErrorException);
            }
            return response;
        }

        public IRestResponse SaveAdGroups(string groups, long tenantId, bool isFirstGroupChunk)
        {
            // groups is sent as an already-serialized string inside the JSON body, alongside the
            // first-chunk flag.
            var request = this.GenerateRequest("/saveADGroups", Method.POST);
            var body = new SaveADGroupsRequest();
            body.groups = groups;
            body.isFirstGroupChunk = isFirstGroupChunk;
            request.AddJsonBody(body);
            var response = this.ExecuteRequest(request);
            if (!this.IsResponseSuccess(response))
            {
                throw new Exception("Error saving AD Groups" + response.Content, response.ErrorException);
            }
            return response;
        }

        public IRestResponse SaveADFields(string fields, long tenantId)
        {
            var request = this.GenerateRequest("/saveADFields", Method.POST);
            var body = new SaveADFieldsRequest();
            body.adFields = fields;
            request.AddJsonBody(body);
            var response = this.ExecuteRequest(request);
            if (!this.IsResponseSuccess(response))
            {
                throw new Exception("Error saving AD fields" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse SaveADGroupFields(string fields)
        {
            var request = this.GenerateRequest("/saveADGroupFields", Method.POST);
            // Unlike the other save calls, fields go as a plain request parameter rather than
            // inside a JSON body object.
            request.AddParameter("fields", fields);
            var response = this.ExecuteRequest(request);
            if (!this.IsResponseSuccess(response))
            {
                throw new SyntaxErrorException("Error saving ad group fields" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse GetFieldMapping(long tenantId)
        {
            var request = this.GenerateRequest("/getADFieldMapping", Method.GET);
            var response = this.ExecuteRequest(request);
            if (!this.IsResponseSuccess(response))
            {
                throw new Exception("Error getting field mapping" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse GetGroupMapping(long tenantId)
        {
            var request = this.GenerateRequest("/getADGroupMapping", Method.GET);
            var response = this.ExecuteRequest(request);
            if (!this.IsResponseSuccess(response))
            {
                throw new Exception("Error getting group mapping" + response.Content, response.ErrorException);
            }

            return response;
        }

        public bool SetRequestTokens()
        {
            // This sets the process-wide protocol to TLS 1.2. Because the constructor calls this
            // method first, later requests use TLS 1.2 unless something else resets it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var hostRequest = new RestRequest();
            hostRequest.Resource = "api/v0/authentication/pingPureAccessForADConnect";
            hostRequest.Method = Method.POST;
            // The ping builds its own client rather than using BuildClient, so it gets neither
            // REQUEST_TIMEOUT nor the apiUrl prefix.
            var hostClient = new RestClient();
            hostClient.BaseUrl = new Uri(this.localConfigDao.LocalConfig.PAUrl ?? "");
            hostClient.Authenticator = new HttpBasicAuthenticator(
                this.localConfigDao.LocalConfig.PAUsername, this.localConfigDao.LocalConfig.PAPassword);
            var response = hostClient.Execute(hostRequest);
            // Only an exact 200 counts as authenticated. Any other status, including no response
            // at all, is logged with the body and reported as false.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                LogUtil.Info("Authentication Succeeded");
                return true;
            }

            LogUtil.Error("Authentication failed: " + response.Content);
            return false;
        }

        private RestRequest GenerateRequest(string restEndpoint, Method method)
        {
            return this.GenerateRequest(restEndpoint, null, method);
        }

        public RestRequest GenerateRequest(string restEndPoint, Dictionary<string, string> parameters, Method method)
        {
            // Joins apiUrl and the endpoint, then sets the ten-minute timeout and a JSON
            // content-type header. After that it adds each parameter pair in the dictionary's
            // enumeration order. A null dictionary adds no parameters.
            var request = new RestRequest();
            request.Resource = apiUrl + restEndPoint;
            request.Method = method;
            request.Timeout = REQUEST_TIMEOUT;
            request.AddHeader("Content-type", "application/json");
            if (parameters != null)
            {
                foreach (var pair in parameters)
                {
                    request.AddParameter(pair.Key, pair.Value);
                }
            }

            return request;
        }

        public IRestResponse SendMessageToPureAccess(string message)
        {
            var parameters = new Dictionary<string, string>();
            parameters.Add("message", message);
            var request = this.GenerateRequest("/postADMessage", parameters, Method.POST);
            var response = this.ExecuteRequest(request);
            if (!this.IsResponseSuccess(response))
            {
                throw new AuthException("Error sending message to PureAccess", response.ErrorException);
            }

            return response;
        }

        /// <summary>
        /// Only 200 passes. A 201, a 204, or a transport failure where RestSharp receives no status
        /// all count as failures, and the callers throw.
        /// </summary>
        private bool IsResponseSuccess(IRestResponse response)
        {
            return response.StatusCode == HttpStatusCode.OK;
        }

        private void SetReAuthTimer()
        {
            // AutoReset keeps its default of true, so the timer fires every interval rather than
            // once.
            var timer = new System.Timers.Timer();
            timer.Elapsed += new System.Timers.ElapsedEventHandler(this.ReAuthenticate);
            // Set the Interval to 5 minutes.
            timer.Interval = PureAccessDao.FIVE_MINUTES;
            timer.Enabled = true;
        }

        /// <summary>
        /// This is the timer callback and runs on a thread-pool thread. Its outcome shows only in
        /// the log lines that SetRequestTokens writes.
        /// </summary>
        private void ReAuthenticate(object source, System.Timers.ElapsedEventArgs args)
        {
            LogUtil.Info("Re Authentiating");
            this.SetRequestTokens();
            LogUtil.Info("Done Re Authenticating");
        }

        private IRestResponse ExecuteRequest(RestRequest request)
        {
            // A new client is built for every request from the current LocalConfig. Saved changes
            // to the URL or credentials therefore apply from the next call on.
            var client = this.BuildClient();
            return client.Execute(request);
        }

        private RestClient BuildClient()
        {
            var client = new RestClient();
            client.BaseUrl = new Uri(this.localConfigDao.LocalConfig.PAUrl);
            client.Timeout = REQUEST_TIMEOUT;
            client.Authenticator = this.GetBasicHttpAuthentication();
            return client;
        }

        /// <summary>
        /// The configured username and password are sent with each request. No token from the ping
        /// is stored or reused.
        /// </summary>
        private HttpBasicAuthenticator GetBasicHttpAuthentication()
        {
            return new HttpBasicAuthenticator(this.localConfigDao.LocalConfig.PAUsername, this.localConfigDao.LocalConfig.PAPassword);
        }
    }
}
