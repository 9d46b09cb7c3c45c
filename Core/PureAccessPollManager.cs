/*
 * Called by MainService once per 15-second cycle; MainService hands the returned mappings to the
 * full sync manager and uses Configuration.SynchInterval as its run interval. Each call fetches
 * fresh data from the server and keeps nothing between calls. Its only lasting effect on this
 * process is the interval values it writes to the shared local config object. Sending AD fields or
 * groups back happens during the poll itself, before the caller sees the result.
 */
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Common;
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Core
{
    /// <summary>
    /// Fetches configuration, field mappings and group mappings from the server. When the server
    /// sets Update on a mapping, this sends the current AD fields or groups back to it.
    /// </summary>
    public class PureAccessPollManager : IPureAccessPollManager
    {
        public ADConfiguration ADConfiguration { get; set; }
        public ADGroupMapping GroupMappings { get; set; }
        public ADFieldMapping FieldMappings { get; set; }

        private readonly IPureAccessFacade pureAccessFacade;
        private readonly IActiveDirectoryFacade activeDirectoryFacade;
        private readonly ILocalConfigDao localConfigManager;

        /// <summary>
        /// Creator registers these three types as container singletons, so this class shares its
        /// facade and config instances with MainService and FullSyncManager.
        /// </summary>
        public PureAccessPollManager(IPureAccessFacade pureAccessFacade, IActiveDirectoryFacade activeDirectoryFacade, ILocalConfigDao localConfigManager)
        {
            this.pureAccessFacade = pureAccessFacade;
            this.activeDirectoryFacade = activeDirectoryFacade;
            this.localConfigManager = localConfigManager;
        }


        /// <summary>
        /// The three server requests run in order: configuration, then field mappings, then group
        /// mappings. There is no catch here, so an exception from any facade call goes to the
        /// caller; MainService logs it and tries again on its next cycle.
        /// </summary>
        public PureAccessPollResult Run()
        {
            PureAccessPollResult result = new PureAccessPollResult
            {
                Configuration = this.pureAccessFacade.GetADConfiguration(),
                FieldMappings = this.pureAccessFacade.GetFieldMapping(),
                GroupMappings = this.pureAccessFacade.GetGroupMapping()
            };

            // Logging comes before the Update checks, so a null field or group mapping is still
            // recorded for each poll.
            LogFieldAndGroupMappings(result);
            // A null mapping, or one whose Update is false, sends nothing, and the server keeps
            // whatever field list it had before.
            if (result.FieldMappings != null && result.FieldMappings.Update)
            {
                LogUtil.Debug("Sending field mappings to pure access");
                IList<string> fields = this.activeDirectoryFacade.GetADFields();
                this.pureAccessFacade.SaveADFields(fields);
            }

            if (result.GroupMappings != null && result.GroupMappings.Update)
            {
                LogUtil.Debug("Sending group mappings to pure access");
                // UsePrincipalContext is read from the local config on every poll, so a change to
                // it in memory takes effect at the next group upload.
                ADGroupsResult adGroups = this.activeDirectoryFacade.GetADGroupsResult(this.localConfigManager.LocalConfig.UsePrincipalContext);
                this.pureAccessFacade.SaveAdGroups(adGroups);
            }

            // Values of 0 or less fall back to 5 for PollInterval and 24 for SynchInterval. This
            // changes the local config in memory only and does not save it.
            if (result.Configuration != null)
            {
                this.localConfigManager.LocalConfig.PollInterval = result.Configuration.PollInterval > 0 ? result.Configuration.PollInterval : 5;
                this.localConfigManager.LocalConfig.SynchInterval = result.Configuration.SynchInterval > 0 ? result.Configuration.SynchInterval : MainService.DEFAULT_FULL_SYNC_INTERVAL;
            }
          
            return result;
        }

        private void LogFieldAndGroupMappings(PureAccessPollResult result)
        {
            if (result == null)
            {
                LogUtil.Debug("PureAccessPollResult is null.");
                return;
            }
           
            if (result.FieldMappings != null && result.FieldMappings.adFieldMapping != null)
            {
                LogUtil.Debug("Field Mappings:");
                result.FieldMappings.adFieldMapping.ForEach(mapping =>
                {
                    // Entries with a null PAField or ADField are skipped without a log line, so
                    // the log can show fewer mappings than the server sent.
                    if (mapping != null && mapping.PAField != null && mapping.ADField != null)
                    {
                        LogUtil.Debug("PA Field: " + mapping.PAField + " -- ADField: " + mapping.ADField);
                    }
                });
            }
            else
            {
                LogUtil.Debug("Field Mappings from Pure Access are null");
            }

            if (result.GroupMappings != null && result.GroupMappings.AdGroupMapping != null)
            {
                LogUtil.Debug("Group Mappings:");
                result.GroupMappings.AdGroupMapping.ForEach(mapping =>
                {
                    // Entries with a null PAName or ADGroupGUID are skipped in the same way.
                    if (mapping != null && mapping.PAName != null && mapping.ADGroupGUID != null)
                    {
                        LogUtil.Debug("PA Group: " + mapping.PAName + " -- AD Group: " + mapping.ADGroupGUID);
                    }
                });
            }
            else
            {
                LogUtil.Debug("Group Mappings from Pure Access are null");
            }

        }
    }
}
