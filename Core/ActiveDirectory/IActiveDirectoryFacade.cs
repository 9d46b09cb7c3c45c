/*
 * Declares the directory operations as one interface, so callers depend on it rather than on the
 * class that forwards to the directory service.
 */
using System.Collections.Generic;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Core.ActiveDirectory
{
    /// <summary>
    /// The directory calls that the service makes.
    /// </summary>
    public interface IActiveDirectoryFacade
    {
        ADConnectionTestResult TestHostOrIpConnection();
        IList<string> GetADFields();
        /// <summary>
        /// The flag selects which of the service's group reads is used.
        /// </summary>
        ADGroupsResult GetADGroupsResult(bool usePrincipalContext);
        IList<SynchUser> GetAllUsersFromMappedGroups(ADFieldMapping mapping, ADGroupMapping groupMapping, bool searchSubGroups);
        /// <summary>
        /// guid names the group whose users are returned.
        /// </summary>
        IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups);
    }
}
