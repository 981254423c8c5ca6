/*
 * Lists the directory operations the sync code can use. These cover connection tests, group and
 * schema lookups, full and delta user reads, group membership and raw LDAP queries.
 * ActiveDirectoryFacade implements each one by delegating to the directory service.
 */
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using SearchResult = System.DirectoryServices.SearchResult;
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Core.ActiveDirectory
{
    public interface IActiveDirectoryFacade
    {
        ADConnectionTestResult TestConnection();

        ADConnectionTestResult TestHostOrIpConnection();

        ADGroupsResult GetADGroupsResult(bool usePrincipalContext);

        /// <summary>
        /// Only the ADField names from the mapping are used to choose which attributes to request,
        /// and the token is passed through as given.
        /// </summary>
        PartialSynchResults GetChangesFromAD(ADFieldMapping fieldMapping, byte[] deltaSearchToken);
        
        IList<string> GetAllGroupSchemaAttributes();

        IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups);
        
        IList<SynchUser> GetAllUsersFromMappedGroups(ADFieldMapping mapping, ADGroupMapping groupMapping, bool searchSubGroups);

        IList<string> GetADFields();

        IList<SearchResult> GetAllUsersForFullSync();

        IList<SearchResult> ExecuteLDAPQuery(string queryText);
    }
}
