/*
 * Turns the two kinds of group search result, LDAP SearchResults and account-management
 * Principals, into ADGroup entities with common name, distinguished name, name and GUID. A null
 * input gives an empty list. Neither overload skips entries or catches errors, so an exception on
 * one entry ends the whole translation; GetAllGroups catches it.
 */
using System;
using System.Collections.Generic;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using System.DirectoryServices;
using Newtonsoft.Json;
using System.DirectoryServices.AccountManagement;

namespace Melravia.PureAccess.ADPod.Service.Translation
{
    public class ADGroupTranslator
    {
        public ADGroupTranslator()
        {

        }

        /// <summary>
        /// Reads the first value of cn, distinguishedName, name and objectGUID from each result.
        /// objectGUID must be a 16-byte array, as the Guid constructor requires.
        /// </summary>
        public List<ADGroup> Translate(SearchResultCollection searchResults)
        {
            var groupResults = new List<ADGroup>();

            if (searchResults == null)
                return groupResults; //return empty list

            //Build the return list

            foreach (SearchResult searchResult in searchResults)
            {
                var adGroup = new ADGroup
                {
                    CommonName = searchResult.Properties["cn"][0].ToString(),
                    DistinguishedName = searchResult.Properties["distinguishedName"][0].ToString(),
                    Name = searchResult.Properties["name"][0].ToString(),
                    GUID = new Guid((Byte[])searchResult.Properties["objectGUID"][0])
                };

                //Add to return list
                groupResults.Add(adGroup);

            }

            return groupResults;
        }

        /// <summary>
        /// Name falls back from DisplayName to Name when DisplayName is null or empty; for example,
        /// DisplayName "" and Name "Sales" give "Sales". Casting the nullable Guid throws when a
        /// principal has no GUID.
        /// </summary>
        public List<ADGroup> Translate(PrincipalSearchResult<Principal> searchResults)
        {
            var groupResults = new List<ADGroup>();

            if (searchResults == null)
                return groupResults;//return empty list

            //Build the return list

            foreach (Principal searchResult in searchResults)
            {
                var adGroup = new ADGroup
                {
                    CommonName = searchResult.Name.ToString(),
                    DistinguishedName = searchResult.DistinguishedName.ToString(),
                    Name = String.IsNullOrEmpty(searchResult.DisplayName) ? searchResult.Name : searchResult.DisplayName,
                    GUID = (Guid)searchResult.Guid
                };

                //Add to return list
                groupResults.Add(adGroup);

            }

            return groupResults;
        }



    }
}
