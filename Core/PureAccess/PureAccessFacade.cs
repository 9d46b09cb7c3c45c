/*
 * Forwards platform calls to the platform service and adds the tenant id to each call that needs
 * one. The tenant is fetched on the first such call and kept for the life of the instance, so a
 * tenant change on the platform is seen only by a new facade. TestConnection needs no tenant and
 * never causes the fetch.
 */
using System.Collections.Generic;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.PureAccess;

namespace Melravia.PureAccess.ADPod.Core.PureAccess
{
    /// <summary>
    /// Hands each call on to the platform service with the tenant id, read once at the first call
    /// that needs it.
    /// </summary>
    public class PureAccessFacade : IPureAccessFacade
    {
        private readonly IPureAccessService pureAccessService;
        /// <summary>
        /// Null until TenantId is first read; after that, every call reuses it.
        /// </summary>
        private Tenant tenant;

        public PureAccessFacade(IPureAccessService pureAccessService)
        {
            this.pureAccessService = pureAccessService;
        }

        private long TenantId
        {
            get
            {
                if (this.tenant == null)
                {
                    this.tenant = this.pureAccessService.GetTenant();
                }
                // If the service returns null, this line throws NullReferenceException. Because
                // tenant stays null, the fetch is tried again on the next call.
                return this.tenant.Id;
            }
        }

        public bool TestConnection()
        {
            return this.pureAccessService.Authenticate();
        }

        public ADConfiguration GetADConfiguration()
        {
            return this.pureAccessService.GetADConfiguration(this.TenantId);
        }

        public ADFieldMapping GetFieldMapping()
        {
            return this.pureAccessService.GetFieldMapping(this.TenantId);
        }

        public ADGroupMapping GetGroupMapping()
        {
            return this.pureAccessService.GetGroupMapping(this.TenantId);
        }

        public void SaveADFields(IList<string> fields)
        {
            this.pureAccessService.SaveADFields(fields, this.TenantId);
        }

        public void SaveAdGroups(ADGroupsResult groups)
        {
            this.pureAccessService.SaveAdGroups(groups, this.TenantId);
        }

        /// <summary>
        /// The tenant is resolved before the service is called, so a failed tenant fetch means no
        /// users are sent.
        /// </summary>
        public void SendUsersInitialFullSync(IList<SynchUser> users, ADFieldMapping mapping)
        {
            this.pureAccessService.SendUsersInitialFullSync(users, mapping, this.TenantId);
        }
    }
}
