/*
 * Runs the periodic full sync of Active Directory users into Pure Access. MainService sets
 * RunInterval, NextRunTime, GroupMapping and UserFieldMappings, then calls RunInitial. RunInitial
 * goes ahead only if first and last names are mapped, at least one group is mapped and the
 * scheduled time has passed. It then pulls the users of the mapped groups and tags each user with
 * the Pure Access groups whose AD group contains it, matching on objectGUID bytes. Only tagged
 * users are sent, and the next run time is saved through the local config. Creator registers this
 * class with a container-controlled lifetime, so the same instance and its schedule carry across
 * poll cycles.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Core
{
    public class FullSyncManager : IFullSyncManager, IDisposable
    {
        private ILocalConfigDao localConfigManager;

        private IPureAccessFacade pureAccessFacade;

        private IActiveDirectoryFacade activeDirectoryFacade;

        /// <summary>
        /// RunInitial compares this against DateTime.Now; a value in the past makes the next call
        /// run the sync.
        /// </summary>
        private DateTime nextRunTime;

        /// <summary>
        /// Hours between full syncs, added to the current time by ScheduleNextRunTime.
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

        public Entity.PureAccess.ADGroupMapping GroupMapping { get; set; }

        public FullSyncManager(IPureAccessFacade pureAccessFacade, IActiveDirectoryFacade activeDirectoryFacade, ILocalConfigDao localConfigManager)
        {
            this.localConfigManager = localConfigManager;
            this.pureAccessFacade = pureAccessFacade;
            this.activeDirectoryFacade = activeDirectoryFacade;
        }        

        /// <summary>
        /// Uses string.Equals on PAField, so the match is ordinal and case-sensitive: "firstName"
        /// matches only that exact spelling. A null mapping list gives false, and an exception from
        /// an entry, such as a null PAField, is logged and treated as not mapped.
        /// </summary>
        private bool IsPropertyInFieldMapping(string propertyName)
        {
            try
            {
                if (UserFieldMappings?.adFieldMapping == null)
                    return false;
                return
                    UserFieldMappings.adFieldMapping.Exists(map => map.PAField.Equals(propertyName));
            }
            catch (Exception ex)
            {
                LogUtil.Debug("Couldn't Get Properties in the Field Map for Initial Full Sync",ex.GetBaseException());
                return false;
            }
        }

        /// <summary>
        /// Returns true for a null mapping, a null list or an empty list.
        /// </summary>
        private bool IsGroupMappingEmpty()
        {
            try
            {
                return (GroupMapping?.AdGroupMapping?.Count ?? 0) == 0;
            }
            catch (Exception ex)
            {
                LogUtil.Debug("Couldn't Get Groups from Group Mapping for Initial Full Sync", ex.GetBaseException());
                return true;
            }
        }

        /// <summary>
        /// Starts from an empty list so that a failed facade call still gives an empty list; on
        /// success the facade's return value replaces it, whatever that value is.
        /// </summary>
        private IList<Entity.ActiveDirectory.SynchUser> BuildUsersAndGroup()
        {
            IList<Entity.ActiveDirectory.SynchUser> usersAndGroups = new List<Entity.ActiveDirectory.SynchUser>();
            try
            {
                LogUtil.Debug("FullSyncManager_BuildUsersAndGroup_Getting All Users From Mapped Groups");
                usersAndGroups = activeDirectoryFacade.GetAllUsersFromMappedGroups(UserFieldMappings,
                    GroupMapping, localConfigManager.LocalConfig.SearchSubGroupsForUsers);
                LogUtil.Debug("FullSyncManager_BuildUsersAndGroup_Done Getting All Users From Mapped Groups returned " +
                              (usersAndGroups == null ? " null" : "not null"));
            }
            catch (Exception ex)
            {
                LogUtil.Error("Failed to Build UsersAndGroups", ex);
            }
            return usersAndGroups;
        }

        /// <summary>
        /// Adds group membership to the users in place. For each mapped group, its members are
        /// fetched, and every user in the list with the same objectGUID gets the group's Pure
        /// Access id and name. The cost grows as groups × members × list size. An exception stops
        /// the remaining groups, but the partly tagged list is still returned.
        /// </summary>
        private IList<Entity.ActiveDirectory.SynchUser> BuildListWithProcessedGroups(
            IList<Entity.ActiveDirectory.SynchUser> usersAndGroups)
        {
            try
            {

                foreach (Entity.PureAccess.ADGroupMapping.GroupMapping group in GroupMapping.AdGroupMapping)
                {
                    IList<SynchUser> localList = activeDirectoryFacade.GetUsersFromGroup(group.ADGroupGUID,
                        localConfigManager.LocalConfig.SearchSubGroupsForUsers);

                    // A null lookup result skips only this group; the other mapped groups are
                    // still processed.
                    if (localList == null)
                    {
                        LogUtil.Error("No users were found in group " + group.PAName + "::" + group.ADGroupGUID);
                        continue;
                    }

                    foreach (SynchUser localUser in localList)
                    {
                        // The ContainsKey filter keeps Add from throwing on a duplicate key when
                        // the same PAGroupId is reached twice, for example from two mapping
                        // entries.
                        foreach (SynchUser user in usersAndGroups
                            .Where(user => AreGuidsEqual(localUser.BaseUser.Properties["objectGUID"],
                                    user.BaseUser.Properties["objectGUID"]))
                            .Where(user => !user.Groups.ContainsKey(group.PAGroupId)))
                        {
                            user.Groups.Add(group.PAGroupId, group.PAName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("Couldn't Process Groups For Users", ex);
            }
            finally
            {
                GC.Collect();
            }
            return usersAndGroups;
        }

        /// <summary>
        /// Example: at 09:00 with RunInterval 24, the next run is 09:00 the following day. The time
        /// is saved to the local config so it survives a restart, and a failure is only logged.
        /// </summary>
        public void ScheduleNextRunTime()
        {
            try
            {
                NextRunTime = DateTime.Now.AddHours(RunInterval);
                localConfigManager.LocalConfig.NextFullSync = NextRunTime;
                localConfigManager.SaveLocalConfig();
                LogUtil.Debug("Next Full Sync at " + NextRunTime.ToShortDateString() + " " +
                              NextRunTime.ToShortTimeString());
            }
            catch (Exception ex)
            {
                LogUtil.Error("Couldn't Schedule Next Run Time", ex);
            }
        }

        public void RunInitial()
        {
            IList<Entity.ActiveDirectory.SynchUser> usersAndGroups = null;
            try
            {
                if (IsPropertyInFieldMapping("firstName") && IsPropertyInFieldMapping("lastName") &&
                    !IsGroupMappingEmpty())
                {
                    // Not due yet, so this returns before any directory query; the finally block
                    // still runs.
                    if (DateTime.Now <= NextRunTime)
                        return;
                    LogUtil.Debug("Running Full Sync");
                    usersAndGroups = BuildListWithProcessedGroups(BuildUsersAndGroup());
                    // Users who matched no mapped group are filtered out here, and the schedule
                    // moves forward even when nothing was sent.
                    if (usersAndGroups.Count > 0)
                        pureAccessFacade.SendUsersInitialFullSync(usersAndGroups.Where(user=>user.Groups != null && user.Groups.Count > 0).ToList(), UserFieldMappings);
                    ScheduleNextRunTime();
                    LogUtil.Debug("Full Sync - Complete");
                }
                else
                {
                    LogUtil.Info("Some of the Fields Required for the Initial Full Sync are Missing.\nFirst Name Mapped: " +
                              IsPropertyInFieldMapping("firstName") + ", Last Name Mapped: " + IsPropertyInFieldMapping("lastName") + ", Group Mapping Mapped: " + IsGroupMappingEmpty());
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("Couldn't Complete Full Sync", ex);
            }
            finally
            {
                usersAndGroups = null;
                GC.Collect();
            }
        }

        /// <summary>
        /// BitConverter.ToString renders bytes as hyphenated hex, so {0x0A, 0xFF} gives "0A-FF",
        /// and equal strings mean equal byte arrays. Only the first value of each property
        /// collection is compared, and an empty collection throws.
        /// </summary>
        private bool AreGuidsEqual(ResultPropertyValueCollection guid1, ResultPropertyValueCollection guid2)
        {
            return BitConverter.ToString((byte[]) guid1[0]) == BitConverter.ToString((byte[]) guid2[0]);
        }

        /// <summary>
        /// Drops the injected references, so later sync calls would find them null.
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
