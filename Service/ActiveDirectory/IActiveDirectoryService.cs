/*
 * Declares the directory operations the sync service uses, implemented by ActiveDirectoryService.
 * These cover connection tests, group and schema reads, incremental change reads, and user lookups
 * by group, distinguished name or raw LDAP query.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;


namespace Melravia.PureAccess.ADPod.Service.ActiveDirectory
{
    public interface IActiveDirectoryService
    {
        ADConnectionTestResult TestConnection();

        ADConnectionTestResult TestHostOrIpConnection();

        ADGroupsResult GetAllGroups(bool usePrincipalContext);

        IList<string> GetAllSchemaAttributes();

        /// <summary>
        /// Returns the changed users plus a token to pass back as searchDeltaToken on the next
        /// call.
        /// </summary>
        PartialSynchResults GetChangesFromAD(string[] userAttributesToReturn, byte[] searchDeltaToken);

        IList<string> GetAllGroupSchemaAttributes();

        IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups);

        IList<SynchUser> GetAllUsersFromMappedGroups(ADFieldMapping mapping, ADGroupMapping groupMapping, bool searchSubGroups);

        SearchResult GetUserByDistinguishedName(string distinguishedName);

        SearchResponse TestGetChangesFromAD(byte[] searchDeltaToken);

        IList<SearchResult> GetAllUsersForFullSync();

        IList<SearchResult> ExecuteLDAPQuery(string queryText);

    }
}
