/*
 * Wraps an Active Directory DAO with result objects, logging and paging for a sync service.
 * Connection tests and group listing turn DAO exceptions into a failure result that carries the
 * exception message, so the caller gets a result instead of an exception. Incremental change reads
 * follow DirSync cookies page by page, then re-read each changed entry by distinguished name, and
 * return the last cookie so the next call can resume from it. Group membership reads first resolve
 * a group GUID to its distinguished name and then ask the DAO for that group's users, with or
 * without sub-groups.
 */
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Service;
using Melravia.PureAccess.ADPod.Service.Translation;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using System.Linq;
using System.DirectoryServices.ActiveDirectory;

namespace Melravia.PureAccess.ADPod.Service.ActiveDirectory
{
    public class ActiveDirectoryService : IActiveDirectoryService
    {
        /// <summary>
        /// Both collaborators come in through the constructor; every directory call in this class
        /// goes through the DAO, and the translator turns both kinds of group search result into
        /// ADGroup entities.
        /// </summary>
        private readonly ADGroupTranslator groupTranslator;
        private IActiveDirectoryDao activeDirectoryDao;

        public ActiveDirectoryService(IActiveDirectoryDao activeDirectoryDao, ADGroupTranslator groupTranslator)
        {
            this.activeDirectoryDao = activeDirectoryDao;
            this.groupTranslator = groupTranslator;
        }

        /// <summary>
        /// Builds a success result with an empty message directly, without calling the DAO.
        /// </summary>
        public ADConnectionTestResult TestConnection()
        {
            try
            {
                return new ADConnectionTestResult { Message = string.Empty, Success = true };
            }
            catch (Exception ex)
            {
                return new ADConnectionTestResult { Message = ex.Message, Success = false };
            }
        }

        public ADConnectionTestResult TestHostOrIpConnection()
        {
            try
            {
                // Schema attributes act as the probe. A non-empty list means success, and an empty
                // list is reported as an authentication failure. A null list throws on Count and
                // is handled by the catch.
                var schemas = this.activeDirectoryDao.GetAllSchemaAttributes();
                return new ADConnectionTestResult
                {
                    Message = schemas.Count > 0 ? "Success" : "Authentication Failed",
                    Success = schemas.Count > 0
                };
            }
            catch (Exception ex)
            {
                LogUtil.Error("Error connecting to active directory using the supplied hostname or ip address", ex);
                return new ADConnectionTestResult { Message = ex.Message, Success = false };
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when the DAO throws, and the error is only
        /// logged, so callers must check for null.
        /// </summary>
        public IList<string> GetAllSchemaAttributes()
        {
            IList<string> result = null;

            try
            {
                result = activeDirectoryDao.GetAllSchemaAttributes();
            }
            catch (Exception ex)
            {
                LogUtil.Error("Error connecting to active directory using the supplied hostname or ip address", ex);
            }

            return result;
        }

        /// <summary>
        /// Exceptions from either search path or from translation are caught and returned as
        /// Success = false with the exception message and no Groups set.
        /// </summary>
        public ADGroupsResult GetAllGroups(bool usePrincipalContext)
        {
            ADGroupsResult result;


            try
            {
                var adGroups = new List<ADGroup>();

                // Provide alternate Get_All_Groups search using a PrincipalSearchResult to deal with unicode groups
                if (!usePrincipalContext)
                {
                    var searchResults = activeDirectoryDao.GetAllGroups();

                    // If resultSet is null or exception from dao, return error message
                    if (searchResults == null)
                    {
                        return new ADGroupsResult { Message = "activeDirectoryDao.GetAllGroups() returned null", Success = false };
                    }
                    if (searchResults.Count > 0)
                    {
                        LogUtil.Info("Get_All_Groups returned " + searchResults.Count + " results");
                    }

                    adGroups = groupTranslator.Translate(searchResults);
                }
                else // otherwise use principal based search
                {
                    // No null check is made on this path; the translator returns an empty list for
                    // a null principal result, so the call still succeeds with no groups.
                    var principals = activeDirectoryDao.GetAllGroupsUsingPrincipal();
                    adGroups = groupTranslator.Translate(principals);
                }

                result = new ADGroupsResult { Success = true, Groups = adGroups };
            }
            catch (Exception ex)
            {
                result = new ADGroupsResult { Success = false, Message = ex.Message };
            }

            return result;
        }


        //Testing function
        public SearchResponse TestGetChangesFromAD(byte[] searchDeltaToken)
        {
            // Requests only the dn attribute and returns the raw first DirSync response page,
            // without following MoreData.
            List<string> userAttributesToReturn = new List<string>();
            userAttributesToReturn.Add("dn");

            return activeDirectoryDao.GetChangesFromAD(userAttributesToReturn.ToArray(), searchDeltaToken);

        }

        //Gets the changes from Active directory
        public PartialSynchResults GetChangesFromAD(string[] userAttributesToReturn, byte[] searchDeltaToken)
        {

            var result = new PartialSynchResults();
            List<System.DirectoryServices.Protocols.SearchResultEntry> returnedSearchResultCollection = new List<SearchResultEntry>();


            // The first page uses the caller's token. Passing back the SearchToken from an earlier
            // result continues from that point.
            SearchResponse returnedSearchResponse = activeDirectoryDao.GetChangesFromAD(userAttributesToReturn, searchDeltaToken);

            byte[] returnedSearchDeltaToken = null;
            // moreData starts true so that the loop body handles the first page before any control
            // has been read.
            bool moreData = true;

            while (moreData)
            {
                // Only the first DirSyncResponseControl is read: its cookie replaces the token and
                // its MoreData flag decides whether another page is fetched. If a response has no
                // such control, both values keep what they held before.
                foreach (System.DirectoryServices.Protocols.DirectoryControl control in returnedSearchResponse.Controls)
                {
                    if (control is DirSyncResponseControl)
                    {
                        var synchResponseControl = (control as DirSyncResponseControl);

                        returnedSearchDeltaToken = synchResponseControl.Cookie;

                        moreData = synchResponseControl.MoreData;

                        break;
                    }
                }

                if (returnedSearchResponse.Entries != null)
                {
                    for (var i = 0; i < returnedSearchResponse.Entries.Count; i++)
                    {
                        returnedSearchResultCollection.Add(returnedSearchResponse.Entries[i]);
                    }
                }

                if (moreData)
                {
                    // Each further page is requested with the newest cookie, not with the caller's
                    // original token.
                    returnedSearchResponse = activeDirectoryDao.GetChangesFromAD(userAttributesToReturn, returnedSearchDeltaToken);

                }
            }//end while

            //Convert the Directory SearchResuls entries to Search Results
            foreach (var entry in returnedSearchResultCollection)
            {
                // Each collected entry is re-read by distinguished name, one DAO call per entry.
                // Entries that resolve to null are dropped. A DN that appears on several pages is
                // looked up and added once for each time it appears.
                SearchResult user = GetUserByDistinguishedName(entry.DistinguishedName);

                if (user != null)
                {
                    result.ChangedUsersList.Add(user);
                }
            }

            // The last cookie received is returned for the next incremental call. It is null only
            // if no response carried a DirSyncResponseControl.
            result.SearchToken = returnedSearchDeltaToken;

            return result;
        }



        /// <summary>
        /// A null attribute collection gives an empty list. Otherwise each schema property is
        /// reduced to its Name, in the order the DAO returns them.
        /// </summary>
        public IList<string> GetAllGroupSchemaAttributes()
        {

            IList<string> result = new List<string>();

            var attributes = activeDirectoryDao.GetAllGroupSchemaAttributes();

            if (attributes != null)
            {
                foreach (ActiveDirectorySchemaProperty item in attributes)
                {
                    result.Add(item.Name);
                }
            }
            return result;


        }

        public IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups)
        {
            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup getting group for GUID " + guid);
            var group = activeDirectoryDao.GetGroup(guid);
            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup getting group for GUID returned " + (group == null ? "null" : "not null"));
            string dn = string.Empty;

            // If the group is not found or has no distinguishedname property, the method returns
            // null rather than an empty list. GetAllUsersFromMappedGroups checks for that null and
            // skips the group.
            if (group != null && group.Properties["distinguishedname"] != null)
            {
                dn = group.Properties["distinguishedname"][0].ToString();
            }
            else
            {
                LogUtil.Info("distinguished name is null for null GUID...continuing");
                return null;
            }

            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup group DN is " + (dn == null || dn == string.Empty ? "null or empty" : dn));
            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup getting users returned " == null ? "null" : "not null");


            // searchSubGroups chooses between the DAO's AndAllSubGroupsByDN and ByDN lookups; both
            // are keyed by the group's distinguished name.
            if (searchSubGroups)
            {
                return activeDirectoryDao.GetUsersFromGroupAndAllSubGroupsByDN(dn);
            }
            else
            {
                return activeDirectoryDao.GetUsersFromGroupByDN(dn);
            }

        }

        public SearchResult GetUserByDistinguishedName(string distinguishedName)
        {
            return activeDirectoryDao.GetUserByDistinguishedName(distinguishedName);
        }


        /// <summary>
        /// Collects users from every mapped group with a non-null GUID into one list, in mapping
        /// order. Users are appended without de-duplication, so a user in two mapped groups appears
        /// twice.
        /// </summary>
        public IList<SynchUser> GetAllUsersFromMappedGroups(Entity.PureAccess.ADFieldMapping mapping, Entity.PureAccess.ADGroupMapping groupMapping, bool searchSubGroups)
        {
            var userList = new List<SynchUser>();

            LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups_Getting All Users From Mapped Groups");
            //Loop through all the groups mapped to Pure Access

            LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups_groupMapping.Result is " + (groupMapping == null ? "null" : "not null"));

            foreach (var group in groupMapping.AdGroupMapping)
            {
                LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups_ADGroupMapping.GroupMapping is " + (group == null ? "null" : "not null"));
                var isGuidValueNull = group.ADGroupGUID == null ? "true" : "false";
                LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups result.ADGroupGUID is " + isGuidValueNull);
                if (group.ADGroupGUID != null)
                {
                    LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups result.ADGroupGUID=" + group.ADGroupGUID);
                }
                else
                {
                    LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups result.ADGroupGUID is null...continuing");
                    // A mapping with a null GUID is skipped, and the remaining groups are still
                    // processed.
                    continue;
                }

                var results = GetUsersFromGroup(group.ADGroupGUID, searchSubGroups);

                LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups GetUsersFromGroup returned " + (results == null ? "null" : "not null"));




                if (results != null)
                {
                    foreach (var result in results)
                    {
                        userList.Add(result);
                    }
                }

                // After each group, the reference to that group's results is dropped and a full
                // garbage collection runs before the next group is fetched.
                results = null;
                GC.Collect();
            }


            return userList;
        }

        /// <summary>
        /// Pass-through to the DAO with no error handling here, so DAO exceptions reach the caller.
        /// </summary>
        public IList<SearchResult> GetAllUsersForFullSync()
        {
            return activeDirectoryDao.GetUsers();
        }

        /// <summary>
        /// The query text goes to the DAO unchanged, and any exception reaches the caller.
        /// </summary>
        public IList<SearchResult> ExecuteLDAPQuery(string queryText)
        {
            return activeDirectoryDao.ExecuteLDAPQuery(queryText);
        }
    }
}
