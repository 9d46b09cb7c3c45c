/*
 * Wraps the directory data-access object with result objects, logging and translation for the sync
 * service. Connection tests and group reads catch exceptions and report Success false with the
 * exception message. The schema read logs the exception and returns null instead. Incremental sync
 * pages through DirSync responses, re-reads each changed entry by distinguished name and returns
 * the final cookie for the next call. Group-based user reads resolve a GUID to the group's
 * distinguished name, then ask the data-access object for the members, optionally including nested
 * groups.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.Translation;

namespace Melravia.PureAccess.ADPod.Service.ActiveDirectory
{
    public class ActiveDirectoryService : IActiveDirectoryService
    {
        /// <summary>
        /// Converts either DirectorySearcher results or principal search results into ADGroup
        /// lists.
        /// </summary>
        private readonly ADGroupTranslator groupTranslator;
        private IActiveDirectoryDao activeDirectoryDao;

        public ActiveDirectoryService(IActiveDirectoryDao activeDirectoryDao, ADGroupTranslator groupTranslator)
        {
            this.activeDirectoryDao = activeDirectoryDao;
            this.groupTranslator = groupTranslator;
        }

        /// <summary>
        /// Succeeds when the directory gives the service account's own entry; a failed connection
        /// is reported in the catch branch.
        /// </summary>
        public ADConnectionTestResult TestConnection()
        {
            ADConnectionTestResult result;
            try
            {
                bool accountFound = activeDirectoryDao.TestConnection() != null;
                result = new ADConnectionTestResult
                {
                    Success = accountFound,
                    Message = accountFound ? string.Empty : "Service account not found"
                };
            }
            catch (Exception ex)
            {
                result = new ADConnectionTestResult
                {
                    Success = false,
                    Message = ex.Message
                };
            }

            return result;
        }

        /// <summary>
        /// A non-empty schema attribute list counts as proof that the host answered and the bind
        /// worked. An empty list is reported as an authentication failure, and an exception is
        /// logged with its message returned.
        /// </summary>
        public ADConnectionTestResult TestHostOrIpConnection()
        {
            ADConnectionTestResult result;
            
            try
            {
                IList<string> attributes = activeDirectoryDao.GetAllSchemaAttributes();
                result = new ADConnectionTestResult
                {
                    Success = attributes.Count > 0,
                    Message = attributes.Count > 0 ? "Success" : "Authentication Failed"
                };
            }
            catch (Exception ex)
            {
                LogUtil.Error("Error connecting to active directory using the supplied hostname or ip address", ex);
                result = new ADConnectionTestResult
                {
                    Success = false,
                    Message = ex.Message
                };
            }

            return result;
        }

        /// <summary>
        /// Returns null rather than an empty list when the data-access call throws, so callers must
        /// check for null.
        /// </summary>
        public IList<string> GetAllSchemaAttributes()
        {
            IList<string> attributes = null;
            try
            {
                attributes = activeDirectoryDao.GetAllSchemaAttributes();
            }
            catch (Exception ex)
            {
                LogUtil.Error("Error connecting to active directory using the supplied hostname or ip address", ex);
            }

            return attributes;
        }

        /// <summary>
        /// Chooses between an LDAP search and a principal-context search. Each result collection is
        /// disposed when its using scope ends, after the translator has built the ADGroup list from
        /// it.
        /// </summary>
        public ADGroupsResult GetAllGroups(bool usePrincipalContext)
        {
            ADGroupsResult result;
            try
            {
                List<ADGroup> adGroups = new List<ADGroup>();
                if (usePrincipalContext == false)
                {
                    using SearchResultCollection results = activeDirectoryDao.GetAllGroups();
                    if (results == null)
                    {
                        return new ADGroupsResult {Success = false, Message = "activeDirectoryDao.GetAllGroups() returned null"};
                    }
                    if (results.Count > 0)
                    {
                        LogUtil.Info("Get_All_Groups returned " + results.Count + " results");
                    }
                    adGroups = groupTranslator.Translate(results);
                }
                else
                {
                    using PrincipalSearchResult<Principal> groups = activeDirectoryDao.GetAllGroupsUsingPrincipal();
                    adGroups = groupTranslator.Translate(groups);
                }

                result = new ADGroupsResult()
                {
                    Success = true,
                    Groups = adGroups
                };
            }
            catch (Exception ex)
            {
                result = new ADGroupsResult
                {
                    Success = false,
                    Message = ex.Message
                };
            }

            return result;
        }

        /// <summary>
        /// Asks only for the dn attribute and returns the first raw response without following
        /// further pages.
        /// </summary>
        public SearchResponse TestGetChangesFromAD(byte[] searchDeltaToken)
        {
            List<string> attributesToReturn = new List<string>();
            attributesToReturn.Add("dn");

            return activeDirectoryDao.GetChangesFromAD(attributesToReturn.ToArray(), searchDeltaToken);
        }

        public PartialSynchResults GetChangesFromAD(string[] userAttributesToReturn, byte[] searchDeltaToken)
        {
            PartialSynchResults results = new PartialSynchResults();
            List<SearchResultEntry> changedUsers = new List<SearchResultEntry>();

            SearchResponse response = activeDirectoryDao.GetChangesFromAD(userAttributesToReturn, searchDeltaToken);
            byte[] cookie = null;
            bool moreData = true;
            while (moreData)
            {
                // The DirSync response control carries the cookie for the next request and says
                // whether more pages remain. The loop runs until MoreData is false.
                foreach (DirectoryControl control in response.Controls)
                {
                    if (control is DirSyncResponseControl dirSyncResponse)
                    {
                        cookie = dirSyncResponse.Cookie;
                        moreData = dirSyncResponse.MoreData;
                        break;
                    }
                }

                if (response.Entries != null)
                {
                    for (int i = 0; i < response.Entries.Count; ++i)
                    {
                        changedUsers.Add(response.Entries[i]);
                    };
                }

                if (moreData)
                {
                    // Each follow-up request passes the latest cookie, so the directory resumes
                    // where the previous page ended.
                    response = activeDirectoryDao.GetChangesFromAD(userAttributesToReturn, cookie);
                }

            }
            // Each changed entry is re-read by distinguished name to get a full SearchResult.
            // Entries the lookup returns null for are left out of the result.
            foreach (SearchResultEntry user in changedUsers)
            {
                SearchResult entry = GetUserByDistinguishedName(user.DistinguishedName);
                if (entry != null)
                {
                    results.ChangedUsersList.Add(entry);
                }

            }

            // The cookie from the last page becomes the token to pass back as searchDeltaToken on
            // the next incremental call.
            results.SearchToken = cookie;
            return results;
        }

        /// <summary>
        /// Keeps only the attribute names. A null result from the data-access object gives an empty
        /// list.
        /// </summary>
        public IList<string> GetAllGroupSchemaAttributes()
        {
            //get all active directory attributes
            IList<string> allProperties = new List<string>();
            var attributes = activeDirectoryDao.GetAllGroupSchemaAttributes();
            if (attributes != null)
            {
                foreach (var attribute in attributes)
                    allProperties.Add(attribute.Name);
            }
            attributes = null;
            return allProperties;
        }

        /// <summary>
        /// Returns null when the group is not found or has no distinguishedname property.
        /// GetAllUsersFromMappedGroups treats that null as a group with no users.
        /// </summary>
        public IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups)
        {
            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup getting group for GUID " + guid);
            SearchResult group = activeDirectoryDao.GetGroup(guid);
            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup getting group for GUID returned " + (group==null?"null" : "not null"));
            string sDistinguishedName = string.Empty;
            if (group != null && group.Properties["distinguishedname"] != null)
            {
                sDistinguishedName = group.Properties["distinguishedname"][0].ToString();
            }
            else
            {
                LogUtil.Info("distinguished name is null for null GUID...continuing");
                return null;
            }
            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup group DN is " + (sDistinguishedName != null && sDistinguishedName != string.Empty ? sDistinguishedName : "null or empty"));
            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup getting users returned " + (group == null ? "null" : "not null"));

            // When searchSubGroups is true, the query also includes members of nested groups.
            if(searchSubGroups)
                return activeDirectoryDao.GetUsersFromGroupAndAllSubGroupsByDN(sDistinguishedName);
            else
            {
               return activeDirectoryDao.GetUsersFromGroupByDN(sDistinguishedName);
            }
        }

        public SearchResult GetUserByDistinguishedName(string distinguishedName)
        {
            return activeDirectoryDao.GetUserByDistinguishedName(distinguishedName);
        }

        /// <summary>
        /// Collects users from every mapped group that has a non-null GUID, one group at a time.
        /// Each group's users are appended without removing duplicates, so a user in two mapped
        /// groups appears twice.
        /// </summary>
        public IList<SynchUser> GetAllUsersFromMappedGroups(ADFieldMapping mapping, ADGroupMapping groupMapping,
            bool searchSubGroups)
        {
            List<SynchUser> users = new List<SynchUser>();

            LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups_Getting All Users From Mapped Groups");
            LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups_groupMapping.Result is " + (groupMapping==null?"null" : "not null"));
            foreach (var result in groupMapping.AdGroupMapping)
            {
                LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups_ADGroupMapping.GroupMapping is " + (result == null ? "null" : "not null"));
                LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups result.ADGroupGUID is " + (result.ADGroupGUID == null ? "true" : "false"));
                if (result.ADGroupGUID != null)
                {
                    LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups result.ADGroupGUID=" + result.ADGroupGUID.ToString());
                }
                else
                {
                    LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups result.ADGroupGUID is null...continuing");
                    continue;
                }
                var innerUsers = GetUsersFromGroup(result.ADGroupGUID, searchSubGroups);
                LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups GetUsersFromGroup returned " + (innerUsers == null ? "null" : "not null"));
                if (innerUsers != null)
                {
                    foreach (var user in innerUsers)
                    {
                        users.Add(user);
                    }
                }
                innerUsers = null;
                // Forces a full garbage collection after each group's users have been copied into
                // the combined list.
                GC.Collect();
            }
            return users;
        }

        /// <summary>
        /// Returns the data-access object's GetUsers list as is, with no translation.
        /// </summary>
        public IList<SearchResult> GetAllUsersForFullSync()
        {
            return activeDirectoryDao.GetUsers();
        }

        /// <summary>
        /// Passes the query text straight to the data-access object and returns its results.
        /// </summary>
        public IList<SearchResult> ExecuteLDAPQuery(string queryText)
        {
            return activeDirectoryDao.ExecuteLDAPQuery(queryText);
        }
    }
}
