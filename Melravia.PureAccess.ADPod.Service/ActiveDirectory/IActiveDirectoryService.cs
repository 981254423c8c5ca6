/*
 * Declares, with no implementation here, the directory operations the pod calls: connection tests,
 * listing groups and the schema attributes of users and groups, reading every user for a full sync
 * or only the changes after a byte[] delta token, gathering the users of a group or of mapped
 * groups with optional sub-group search, and running a raw LDAP query.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Service.ActiveDirectory
{
    /// <summary>
    /// Directory operations that the Active Directory facade passes through.
    /// </summary>
    public interface IActiveDirectoryService
    {
        ADConnectionTestResult TestConnection();

        ADConnectionTestResult TestHostOrIpConnection();

        ADGroupsResult GetAllGroups(bool usePrincipalContext);

        IList<string> GetAllSchemaAttributes();

        IList<SearchResult> GetAllUsersForFullSync();

        PartialSynchResults GetChangesFromAD(string[] userAttributesToReturn, byte[] searchDeltaToken);

        IList<string> GetAllGroupSchemaAttributes();

        IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups);

        IList<SynchUser> GetAllUsersFromMappedGroups(ADFieldMapping mapping, ADGroupMapping groupMapping, bool searchSubGroups);

        IList<SearchResult> ExecuteLDAPQuery(string queryText);
    }
}
