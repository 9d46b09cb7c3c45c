using System.Collections.Generic;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Core.PureAccess
{
    /// <summary>
    /// The platform calls that the service makes, for the signed-in user's tenant.
    /// </summary>
    public interface IPureAccessFacade
    {
        bool TestConnection();
        ADConfiguration GetADConfiguration();
        ADFieldMapping GetFieldMapping();
        ADGroupMapping GetGroupMapping();
        void SaveADFields(IList<string> fields);
        void SaveAdGroups(ADGroupsResult groups);
        void SendUsersInitialFullSync(IList<SynchUser> users, ADFieldMapping mapping);
    }
}
