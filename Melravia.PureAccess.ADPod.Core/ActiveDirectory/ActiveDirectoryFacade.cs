/*
 * Hands each directory operation to the injected IActiveDirectoryService and returns its result
 * unchanged. GetChangesFromAD is the one method with logic of its own: it turns the field mapping
 * into the list of directory attribute names and passes that list to the service together with the
 * delta token. The caller's arguments reach the service as they are, and the facade keeps no state
 * between calls beyond the service reference.
 */
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.ActiveDirectory;
using System.Collections.Generic;
using System.Linq;
using SearchResult = System.DirectoryServices.SearchResult;

namespace Melravia.PureAccess.ADPod.Core.ActiveDirectory
{
    public class ActiveDirectoryFacade : IActiveDirectoryFacade
    {
        /// <summary>
        /// Set once by the constructor, and every method below calls through it.
        /// </summary>
        private IActiveDirectoryService activeDirectoryService;
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public ActiveDirectoryFacade(IActiveDirectoryService activeDirectoryService)
        {
            this.activeDirectoryService = activeDirectoryService;
        }

        public ADConnectionTestResult TestConnection()
        {
            return activeDirectoryService.TestConnection();
        }

        public ADConnectionTestResult TestHostOrIpConnection()
        {
            return activeDirectoryService.TestHostOrIpConnection();
        }

        /// <summary>
        /// The flag goes to the service as given, so this method adds nothing to the choice of
        /// lookup.
        /// </summary>
        public ADGroupsResult GetADGroupsResult(bool usePrincipalContext)
        {
            return activeDirectoryService.GetAllGroups(usePrincipalContext);
        }

        public IList<string> GetADFields()
        {
            return activeDirectoryService.GetAllSchemaAttributes();
        }

        public IList<SearchResult> GetAllUsersForFullSync()
        {
            return activeDirectoryService.GetAllUsersForFullSync();
        }

        /// <summary>
        /// Builds the attribute array in mapping order and keeps duplicates, so entries with
        /// ADField "mail", "sn" and "mail" give ["mail", "sn", "mail"]. An empty mapping list gives
        /// an empty array. A null fieldMapping or adFieldMapping throws before the service is
        /// reached.
        /// </summary>
        public PartialSynchResults GetChangesFromAD(ADFieldMapping fieldMapping, byte[] deltaSearchToken)
        {
            IList<string> adAttributes = new List<string>();
            fieldMapping.adFieldMapping.ForEach(mapping =>
            {
                adAttributes.Add(mapping.ADField);
            });
            // The delta token goes to the service unchanged, and the facade does not store the
            // token that comes back in the result.
            return activeDirectoryService.GetChangesFromAD(adAttributes.ToArray(), deltaSearchToken);
        }

        public IList<string> GetAllGroupSchemaAttributes()
        {
            return activeDirectoryService.GetAllGroupSchemaAttributes();
        }

        public IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups)
        {
            return activeDirectoryService.GetUsersFromGroup(guid, searchSubGroups);
        }

        public IList<SynchUser> GetAllUsersFromMappedGroups(ADFieldMapping fieldMapping, ADGroupMapping groupMapping, bool searchSubGroups)
        {
            return activeDirectoryService.GetAllUsersFromMappedGroups(fieldMapping, groupMapping, searchSubGroups);
        }

        public IList<SearchResult> ExecuteLDAPQuery(string queryText)
        {
            return activeDirectoryService.ExecuteLDAPQuery(queryText);
        }

    }
}
