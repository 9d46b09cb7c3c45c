/*
 * Passes each directory request to the injected directory service and returns the service's result
 * unchanged. The facade adds no caching, checks or error handling, so any exception from the
 * service reaches the caller.
 */
using System.Collections.Generic;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.ActiveDirectory;

namespace Melravia.PureAccess.ADPod.Core.ActiveDirectory
{
    /// <summary>
    /// Hands each call on to the directory service; the AD fields are the user class's schema
    /// attributes.
    /// </summary>
    public class ActiveDirectoryFacade : IActiveDirectoryFacade
    {
        /// <summary>
        /// Set once in the constructor; nothing here checks it for null, so a null service fails
        /// only at the first call.
        /// </summary>
        private readonly IActiveDirectoryService activeDirectoryService;

        public ActiveDirectoryFacade(IActiveDirectoryService activeDirectoryService)
        {
            this.activeDirectoryService = activeDirectoryService;
        }

        public ADConnectionTestResult TestHostOrIpConnection()
        {
            return this.activeDirectoryService.TestHostOrIpConnection();
        }

        public IList<string> GetADFields()
        {
            return this.activeDirectoryService.GetAllSchemaAttributes();
        }

        /// <summary>
        /// usePrincipalContext is passed through as given; it picks how the service reads the
        /// groups.
        /// </summary>
        public ADGroupsResult GetADGroupsResult(bool usePrincipalContext)
        {
            return this.activeDirectoryService.GetAllGroups(usePrincipalContext);
        }

        /// <summary>
        /// searchSubGroups is forwarded as is; the service decides whether nested groups are
        /// walked.
        /// </summary>
        public IList<SynchUser> GetAllUsersFromMappedGroups(ADFieldMapping mapping, ADGroupMapping groupMapping, bool searchSubGroups)
        {
            return this.activeDirectoryService.GetAllUsersFromMappedGroups(mapping, groupMapping, searchSubGroups);
        }

        public IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups)
        {
            return this.activeDirectoryService.GetUsersFromGroup(guid, searchSubGroups);
        }
    }
}
