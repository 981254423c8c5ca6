using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;

namespace Melravia.PureAccess.ADPod.Data
{
    /// <summary>
    /// Mixes three APIs: DirectoryServices search results, Protocols SearchResponse for change
    /// tracking, and AccountManagement principals.
    /// </summary>
    public interface IActiveDirectoryDao
    {
        //Connection tests
        SearchResult TestConnection();

        //Returns all schema attributes
        IList<string> GetAllSchemaAttributes();

        //Returns all groups found in AD.
        SearchResultCollection GetAllGroups();
        
        //Returns a SearchResponse containing the results of
        //the search
        SearchResponse GetChangesFromAD(string[] attributesToReturn, byte[] searchDeltaToken);

        //Returns all of the fields that can be used and queried for a group
        ReadOnlyActiveDirectorySchemaPropertyCollection GetAllGroupSchemaAttributes();

        //Returns all users in a group and its subgroups. (Dao)
        SearchResultCollection GetUsersFromGroup(string groupGuid);

        //Returns a group with the given guid.
        SearchResult GetGroup(string guid);

        //Returns a list of all SynchUsers that are a part of the group by distinguished name
        IList<SynchUser> GetUsersFromGroupByDN(string groupDistinguishedName);

        //Returns a list of all SynchUsers that are a part of the group and all sub groups by distinguished name
        IList<SynchUser> GetUsersFromGroupAndAllSubGroupsByDN(string groupDistinguishedName);

        //Returns SearchResult of a user given its distinguished name    
        SearchResult GetUserByDistinguishedName(string distinguishedName);


        //Returns a list of all users in the AD.
        IList<SearchResult> GetUsers();

        //Queries the AD with the specified query text. This functions also adds the results 
        //into a list and returns that list.
        IList<SearchResult> ExecuteLDAPQuery(string queryText);

        /// <summary>
        /// Get all groups possible on AD using UserPrincipal (Dao)
        /// </summary>
        PrincipalSearchResult<Principal> GetAllGroupsUsingPrincipal();
    }
}
