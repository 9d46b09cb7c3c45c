/*
 * Declares calls to the PureAccess service. They authenticate, read the tenant with its AD
 * configuration and field and group mappings, push users as partial, full or initial full syncs,
 * and save discovered groups and attribute names. Most calls return the RestSharp response for the
 * caller to inspect.
 */
using System.Collections.Generic;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using RestSharp;


namespace Melravia.PureAccess.ADPod.Service.PureAccess
{
    public interface IPureAccessService
    {
        bool Authenticate();

        Tenant GetTenant();
        ADConfiguration GetADConfiguration(long tenantId);

        IRestResponse SendUsersPartialSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId);

        IRestResponse SendUsersFullSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId);

        IRestResponse SendUsersInitialFullSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId);

        IRestResponse SaveAdGroups(ADGroupsResult groups, long tenantId);

        IRestResponse SaveADFields(IList<string> attributes, long tenantId);

        /// <summary>
        /// Unlike SaveADFields, this takes no tenant id.
        /// </summary>
        IRestResponse SaveADGroupFields(IList<string> attributes);

        ADFieldMapping GetFieldMapping(long tenantId);

        ADGroupMapping GetGroupMapping(long tenantId);

        IRestResponse SendMessageToPureAccess(string message);
    }
}
