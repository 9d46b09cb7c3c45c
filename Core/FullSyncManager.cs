/*
 * Runs a full sync when first and last name are mapped, a group mapping is present and the
 * scheduled time has passed. It fetches the users of the mapped AD groups and tags each user with
 * the PureAccess group of every mapped group that contains them. It then sends the users that have
 * at least one group and schedules the next run. Callers must set UserFieldMappings, GroupMapping,
 * RunInterval and NextRunTime before calling RunInitial. RunInitial logs and swallows any failure
 * in the run. The next run time is then not advanced, so the sync is tried again on the next call.
 */
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Common;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Melravia.PureAccess.ADPod.Core
{
    public class FullSyncManager : IFullSyncManager
    {
        private ILocalConfigDao localConfigManager;
        private IPureAccessFacade pureAccessFacade;
        private IActiveDirectoryFacade activeDirectoryFacade;

        /// <summary>
        /// The moment after which RunInitial is allowed to sync. RunInitial compares it with
        /// DateTime.Now.
        /// </summary>
        private DateTime nextRunTime;
        /// <summary>
        /// Interval in hours that ScheduleNextRunTime adds to the current time.
        /// </summary>
        private int runInterval;
        public DateTime NextRunTime
        {
            get { return nextRunTime; }
            set { nextRunTime = value; }
        }
        public int RunInterval
        {
            get { return runInterval; }
            set { runInterval = value; }
        }

        public ADFieldMapping UserFieldMappings { get; set; }
        public ADGroupMapping GroupMapping { get; set; }
        public FullSyncManager(
            IPureAccessFacade pureAccessFacade,
            IActiveDirectoryFacade activeDirectoryFacade,
            ILocalConfigDao localConfigManager)
        {
            this.localConfigManager = localConfigManager;
            this.pureAccessFacade = pureAccessFacade;
            this.activeDirectoryFacade = activeDirectoryFacade;
        }

        /// <summary>
        /// The match is exact and case-sensitive on PAField, so "firstName" does not match
        /// "FirstName". A null PAField throws inside Exists; the catch turns that into false.
        /// </summary>
        private Boolean IsPropertyInFieldMapping(string propertyName)
        {
            try
            {
                if (UserFieldMappings?.adFieldMapping == null)
                {
                    return false;
                }
                return UserFieldMappings.adFieldMapping.Exists(map => map.PAField.Equals(propertyName));
            }
            catch (Exception ex)
            {
                LogUtil.Debug("Couldn't Get Properties in the Field Map for Initial Full Sync", ex.GetBaseException());
                return false;
            }
        }

        private Boolean IsGroupMappingEmpty()
        {
            try
            {
                // If GroupMapping or its list is null, the lifted comparison null == 0 is false.
                // Only a present list with zero entries counts as empty.
                return GroupMapping?.AdGroupMapping?.Count == 0;
            }
            catch (Exception ex)
            {
                LogUtil.Debug("Couldn't Get Groups from Group Mapping for Initial Full Sync", ex.GetBaseException());
                return true;
            }
        }

        /// <summary>
        /// Logs and rethrows when the facade throws, so the run is not counted complete, and
        /// returns an empty list if the facade returns null. The log line records which happened.
        /// </summary>
        private IList<SynchUser> BuildUsersAndGroup()
        {
            IList<SynchUser> usersAndGroups = new List<SynchUser>();
            try
            {
                LogUtil.Debug("FullSyncManager_BuildUsersAndGroup_Getting All Users From Mapped Groups");
                // Whether AD subgroups are searched for members comes from the persisted local
                // configuration.
                usersAndGroups = activeDirectoryFacade.GetAllUsersFromMappedGroups(this.UserFieldMappings, this.GroupMapping, localConfigManager.LocalConfig.SearchSubGroupsForUsers);
                LogUtil.Debug("FullSyncManager_BuildUsersAndGroup_Done Getting All Users From Mapped Groups returned" + (usersAndGroups == null ? " null" : " not null"));
            }
            catch (Exception ex)
            {
                LogUtil.Error("Failed to Build UsersAndGroups", ex);
                throw;
            }
            return usersAndGroups ?? new List<SynchUser>();
            
        }

        /// <summary>
        /// Fills each user's Groups in place and returns the same list. For every mapped group it
        /// loads the members and matches them against every user by objectGUID, adding PAGroupId →
        /// PAName. A group whose member lookup returns null is logged and skipped. Any exception is
        /// logged and rethrown so that RunInitial does not schedule the next run.
        /// </summary>
        private IList<SynchUser> BuildListWithProcessedGroups(IList<SynchUser> usersAndGroups)
        {
            IList<SynchUser> usersInGroup;
            try
            {
                foreach (var groupMapping in GroupMapping.AdGroupMapping)
                {
                    usersInGroup = activeDirectoryFacade.GetUsersFromGroup(groupMapping.ADGroupGUID, localConfigManager.LocalConfig.SearchSubGroupsForUsers);

                    if (usersInGroup == null)
                    {
                        LogUtil.Error("No users were found in group " + groupMapping.PAName + "::" + groupMapping.ADGroupGUID);
                        continue;
                    }

                    foreach (var userInGroup in usersInGroup)
                    {
                        foreach (var fullUserToBeProcessed in usersAndGroups)
                        {
                            if (AreGuidsEqual(userInGroup.BaseUser.Properties["objectGUID"], fullUserToBeProcessed.BaseUser.Properties["objectGUID"]))
                            {
                                // The key check stops Dictionary.Add from throwing when two
                                // mappings share a PAGroupId or a user matches twice.
                                if (!fullUserToBeProcessed.Groups.ContainsKey(groupMapping.PAGroupId))
                                    fullUserToBeProcessed.Groups.Add(groupMapping.PAGroupId, groupMapping.PAName);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogUtil.Error("Couldn't Process Groups For Users", ex);
                throw;
            }
            finally
            {
                // Drops the local reference and forces a garbage collection after every pass,
                // including a failed one.
                usersInGroup = null;
                GC.Collect();
            }
            return usersAndGroups;
        }

        /// <summary>
        /// Sets NextRunTime to RunInterval hours from now and persists it through the shared local
        /// config. For example, RunInterval 24 at 10:00 gives 10:00 the next day. A failure is
        /// logged but not rethrown. The in-memory NextRunTime may already have changed even if the
        /// save failed.
        /// </summary>
        public void ScheduleNextRunTime()
        {
            try
            {
                NextRunTime = DateTime.Now.AddHours(RunInterval);
                localConfigManager.LocalConfig.NextFullSync = NextRunTime;
                localConfigManager.SaveLocalConfig();
                LogUtil.Debug("Next Full Sync at " + NextRunTime.ToShortDateString() + " " + NextRunTime.ToShortTimeString());
            }
            catch (Exception ex)
            {
                LogUtil.Error("Couldn't Schedule Next Run Time", ex);
            }
        }
        #region Full Sync
        public void RunInitial()
        {
            IList<SynchUser> groupProcessedUsersList = null;

            try
            {
                // The mapping checks come before the time check, so missing mappings are logged on
                // every call, even when no sync is due.
                if (IsPropertyInFieldMapping("firstName")
                    && IsPropertyInFieldMapping("lastName")
                    && !IsGroupMappingEmpty())
                {
                    // A sync runs only once the current time is strictly later than NextRunTime.
                    // MainService forces a run by setting NextRunTime one second in the past.
                    if (DateTime.Now <= NextRunTime) return;

                    LogUtil.Debug("Running Full Sync");

                    var usersAndGroups = BuildUsersAndGroup();
                    groupProcessedUsersList = BuildListWithProcessedGroups(usersAndGroups);

                    // Only users with at least one non-null, non-empty Groups dictionary are sent.
                    if (groupProcessedUsersList.Count > 0)
                    {
                        pureAccessFacade.SendUsersInitialFullSync(
                            groupProcessedUsersList.Where(user => user.Groups != null && user.Groups.Count > 0).ToList(),
                            UserFieldMappings);
                    }


                    // Reached whether or not any users were sent. It is skipped when an exception
                    // is thrown, which leaves the run due.
                    ScheduleNextRunTime();

                    LogUtil.Debug("Full Sync - Complete");
                }
                else
                {
                    // Each check is evaluated again here so that the log shows which requirement
                    // failed.
                    LogUtil.Info(
                        "Some of the Fields Required for the Initial Full Sync are Missing." +
                        "\nFirst Name Mapped: " + IsPropertyInFieldMapping("firstName") +
                        ", Last Name Mapped: " + IsPropertyInFieldMapping("lastName") +
                        ", Group Mapping Mapped: " + !IsGroupMappingEmpty());
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("Couldn't Complete Full Sync", ex);
            }
            finally
            {
                groupProcessedUsersList = null;
                GC.Collect();
            }
        }
        #endregion

        /// <summary>
        /// Compares the first value of each objectGUID as a byte array, using its hyphenated hex
        /// form. For example, {0x01, 0xAB} becomes "01-AB". An empty property or a non-byte[] value
        /// throws an exception, which the caller rethrows.
        /// </summary>
        private bool AreGuidsEqual(ResultPropertyValueCollection guid1, ResultPropertyValueCollection guid2)
        {
            return BitConverter.ToString((byte[])guid1[0]) == BitConverter.ToString((byte[])guid2[0]);
        }

        /// <summary>
        /// Clears the injected dependencies and forces a collection. Methods that use these
        /// dependencies cannot work on this instance afterwards.
        /// </summary>
        public void Dispose()
        {
            localConfigManager = null;
            pureAccessFacade = null;
            activeDirectoryFacade = null;
            GC.Collect();

        }
    }
}
