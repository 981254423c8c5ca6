/*
 * Performs one poll of Pure Access. It fetches the AD configuration, the field mappings and the
 * group mappings, then logs the mappings. When Pure Access sets the Update flag on a mapping, it
 * reads the available fields or groups from Active Directory and sends them back. It also copies
 * the poll and sync intervals into the in-memory local config, with fallbacks for non-positive
 * values. MainService calls Run once per cycle and passes the result's configuration and mappings
 * to the full sync manager.
 */
using System;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Core
{
    public class PureAccessPollManager : IPureAccessPollManager
    {
        private readonly IPureAccessFacade pureAccessFacade;
        private readonly IActiveDirectoryFacade activeDirectoryFacade;
        private readonly ILocalConfigDao localConfigManager;
      
        /// <summary>
        /// Run does not set these properties; the returned result object carries the polled values.
        /// </summary>
        public ADConfiguration ADConfiguration { get; set; }       
        public ADGroupMapping GroupMappings { get; set; }
        public ADFieldMapping FieldMappings { get; set; }        

        public PureAccessPollManager(IPureAccessFacade pureAccessFacade, IActiveDirectoryFacade activeDirectoryFacade, ILocalConfigDao localConfigManager)
        {
            this.pureAccessFacade = pureAccessFacade;
            this.activeDirectoryFacade = activeDirectoryFacade;
            this.localConfigManager = localConfigManager;
        }

        public PureAccessPollResult Run()
        {
            // All three fetches happen on every poll, and any of them may come back null, which
            // the checks below handle.
            var pollResult = new PureAccessPollResult
            {
                Configuration = this.pureAccessFacade.GetADConfiguration(),
                FieldMappings = this.pureAccessFacade.GetFieldMapping(),
                GroupMappings = this.pureAccessFacade.GetGroupMapping()
            };

            this.LogFieldAndGroupMappings(pollResult);

            // An Update flag on the field mappings means Pure Access is asking for the current
            // list of AD fields.
            if (pollResult.FieldMappings != null && pollResult.FieldMappings.Update)
            {
                LogUtil.Debug("Sending field mappings to pure access");
                var fieldMappings = activeDirectoryFacade.GetADFields();
                pureAccessFacade.SaveADFields(fieldMappings);
            }

            if (pollResult.GroupMappings != null && pollResult.GroupMappings.Update)
            {
                LogUtil.Debug("Sending group mappings to pure access");
                // The UsePrincipalContext setting from the local config is passed through to
                // choose how groups are read.
                var groupMapping = activeDirectoryFacade.GetADGroupsResult(localConfigManager.LocalConfig.UsePrincipalContext);
                pureAccessFacade.SaveAdGroups(groupMapping);
            }

            
            if (pollResult.Configuration != null)
            {
                // Non-positive intervals fall back to 5 for polling and to the default hours for
                // full sync, so a poll interval of 0 becomes 5. These values are set in memory
                // only; this method does not call SaveLocalConfig.
                localConfigManager.LocalConfig.PollInterval = pollResult.Configuration.PollInterval > 0
                                    ? pollResult.Configuration.PollInterval : 5;

                localConfigManager.LocalConfig.SynchInterval = pollResult.Configuration.SynchInterval > 0
                                    ? pollResult.Configuration.SynchInterval : MainService.DEFAULT_FULL_SYNC_INTERVAL;
            }           

            return pollResult;
        }

        /// <summary>
        /// Entries with a null field, name or GUID are skipped, so logging does not throw on a
        /// partial mapping.
        /// </summary>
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
                    if(mapping != null && mapping.PAField != null && mapping.ADField != null)
                        LogUtil.Debug("PA Field: "+ mapping.PAField + " -- ADField: " + mapping.ADField);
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
                    if(mapping != null && mapping.PAName != null && mapping.ADGroupGUID != null)
                        LogUtil.Debug("PA Group: " + mapping.PAName + " -- AD Group: "+mapping.ADGroupGUID);
                });
            }
            else
            {
                LogUtil.Debug("Group Mappings from Pure Access are null");
            }
        }        
    }    
}
