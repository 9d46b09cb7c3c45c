namespace Melravia.PureAccess.ADPod.Data
{
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.DirectoryServices.AccountManagement;
    using System.DirectoryServices.ActiveDirectory;
    using System.DirectoryServices.Protocols;
    using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;

    /// <summary>
    /// Read-only access to the directory that the sync reads from.
    /// </summary>
    public interface IActiveDirectoryDao
    {
        SearchResult TestConnection();

        // attribute schemas in active directory
        IList<string> GetAllSchemaAttributes();

        // get all group schema attributes
        ReadOnlyActiveDirectorySchemaPropertyCollection GetAllGroupSchemaAttributes();

        // returns all the groups
        SearchResultCollection GetAllGroups();

        /// <summary>
        /// searchDeltaToken is the cookie from the previous search; the response carries the next
        /// token to store for the following change query.
        /// </summary>
        SearchResponse GetChangesFromAD(string[] attributesToReturn, byte[] searchDeltaToken);

        // returns one group by guid
        SearchResult GetGroup(string guid);

        // returns users in group
        SearchResultCollection GetUsersFromGroup(string groupGuid);
        /// <summary>
        /// Direct members of the group only.
        /// </summary>
        IList<SynchUser> GetUsersFromGroupByDN(string groupDistinguishedName);
        /// <summary>
        /// Also includes members of nested subgroups, so this can be much larger than the direct
        /// list.
        /// </summary>
        IList<SynchUser> GetUsersFromGroupAndAllSubGroupsByDN(string groupDistinguishedName);
        //returns user by DN
        SearchResult GetUserByDistinguishedName(string distinguishedName);

        /// <summary>
        /// Returns every user, which can be large on big domains.
        /// </summary>
        IList<SearchResult> GetUsers();

        // executes custom ldap query
        IList<SearchResult> ExecuteLDAPQuery(string queryText);

        //get groups using Principal
        PrincipalSearchResult<Principal> GetAllGroupsUsingPrincipal();
    }
}
