/*
 * Reads users, groups and schema data from Active Directory using connection settings from the
 * injected config object, which each method re-reads on every call. Most queries go through
 * CreateSearcher, which opens an LDAP DirectoryEntry to the configured domain and stores it in the
 * shared entry field. Each public method then releases it through Close in its finally block, so
 * calls on one instance must not overlap. Schema and principal lookups instead connect to a
 * resolved server address, and GetChangesFromAD opens its own LdapConnection for DirSync delta
 * searches.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;

namespace Melravia.PureAccess.ADPod.Data
{
    public class ActiveDirectoryDao : IActiveDirectoryDao
    {
        private readonly ILocalConfigDao localConfigDao;
        /// <summary>
        /// The DirectoryEntry opened by the latest CreateSearcher or CreateDirectoryEntry call;
        /// Close disposes it and resets it to null, so a second Close does nothing.
        /// </summary>
        private DirectoryEntry entry;

        public ActiveDirectoryDao ( ILocalConfigDao localConfigDao )
        {
            this.localConfigDao = localConfigDao;
        }

        /// <summary>
        /// Looks up the configured AD account by userPrincipalName; a non-null result means the
        /// bind and search succeeded, while null means either no match or a logged failure.
        /// </summary>
        public SearchResult TestConnection ()
        {
            DirectorySearcher searcher = this.CreateSearcher ();
            SearchResult results = null;

            try
            {
                // The username is escaped so characters such as '(' or '*' in it stay literal and
                // cannot change the filter's structure.
                searcher.Filter = "(&(userPrincipalName=" + EscapeFilterValue ( this.localConfigDao.LocalConfig.ADUsername ) + "))";
                results = searcher.FindOne ();
            }
            catch ( Exception e )
            {
                LogUtil.Error ( "Error in Test Connection: " + e.Message , e );
            }
            finally
            {
                this.Close ();
            }

            return results;
        }

        /// <summary>
        /// Lists the attribute names the schema's User class allows, including inherited ones; on
        /// failure the error is logged and the list holds whatever was added before it.
        /// </summary>
        public IList<string> GetAllSchemaAttributes ()
        {
            IList<string> results = new List<string>();

            try
            {
                // The context targets a single server, chosen by IP address, hostname or domain in
                // that order of precedence.
                DirectoryContext schemaConnection = this.CreateDirectoryContext ();
                using ( ActiveDirectorySchema schema = ActiveDirectorySchema.GetSchema ( schemaConnection ) )
                using ( ActiveDirectorySchemaClass schemaClass = schema.FindClass ( "User" ) )
                {
                    foreach ( ActiveDirectorySchemaProperty schemaProperty in schemaClass.GetAllProperties () )
                    {
                        results.Add ( schemaProperty.Name );
                    }
                }
            }
            catch ( Exception e )
            {
                LogUtil.Error ( "Error connecting to active directory using the supplied hostname or ip address" , e );
            }
            finally
            {
                this.Close ();
            }

            return results;
        }

        public SearchResultCollection GetAllGroups ()
        {
            SearchResultCollection results = null;

            try
            {
                using ( DirectorySearcher searcher = this.CreateSearcher () )
                {
                    // A non-empty AllGroupsQuery from config replaces the default all-groups
                    // filter entirely, so it must be a complete LDAP filter.
                    searcher.Filter = string.IsNullOrEmpty ( this.localConfigDao.LocalConfig.ADAllGroupsQuery )
                        ? Constants.ActiveDirectory.SearchFilters.AllGroups
                        : this.localConfigDao.LocalConfig.ADAllGroupsQuery;

                    results = searcher.FindAll ();
                }
            }
            catch ( Exception e )
            {
                LogUtil.Error ( "Error getting all groups" , e );
            }
            finally
            {
                this.Close ();
            }

            return results;
        }

        public PrincipalSearchResult<Principal> GetAllGroupsUsingPrincipal ()
        {
            // A blank GroupPrincipal acts as a query-by-example template that matches every group
            // in the context.
            GroupPrincipal group = new GroupPrincipal ( this.CreatePrincipalContext () );
            PrincipalSearcher searcher = new PrincipalSearcher ( group );

            try
            {
                // Handed on undisposed: the caller enumerates it after this returns.
                return searcher.FindAll ();
            }
            catch ( Exception e )
            {
                LogUtil.Error ( "Error getting all groups using Principal" , e );
            }
            finally
            {
                // Close only disposes the DirectoryEntry field; the PrincipalContext used here is
                // not released by it.
                this.Close ();
            }

            return null;
        }


        /// <summary>
        /// Runs an incremental DirSync search for users, returning only objects changed since the
        /// state encoded in searchDeltaToken; the response's DirSync control carries the new cookie
        /// to pass on the next call. Bind and search errors are not caught here and reach the
        /// caller.
        /// </summary>
        public SearchResponse GetChangesFromAD ( string[] attributesToReturn, byte[] searchDeltaToken )
        {
            // Port 389 is used when none is configured; a non-numeric value makes Convert.ToInt32
            // throw.
            var adPort = string.IsNullOrEmpty(localConfigDao.LocalConfig.ADPort) ? "389" : localConfigDao.LocalConfig.ADPort;

            // PartialSyncServer, when set, replaces the domain as the server to connect to; the
            // connection is disposed when the using block ends.
            using (var ldapConnection = new LdapConnection(new LdapDirectoryIdentifier( string.IsNullOrEmpty(localConfigDao.LocalConfig.PartialSyncServer) ? localConfigDao.LocalConfig.ADDomain: localConfigDao.LocalConfig.PartialSyncServer, Convert.ToInt32(adPort), false, false)))
            {
                ldapConnection.AuthType = AuthType.Ntlm;
                ldapConnection.Credential = new NetworkCredential(localConfigDao.LocalConfig.ADUsername, localConfigDao.LocalConfig.ADPassword);
                ldapConnection.SessionOptions.ProtocolVersion = 3;
                ldapConnection.Bind();

                // The search base is PartialSyncRoot when set, otherwise the domain converted to
                // DC components by BuildBaseDn.
                var searchRequest = new SearchRequest(string.IsNullOrEmpty(localConfigDao.LocalConfig.PartialSyncRoot) ? BuildBaseDn(localConfigDao.LocalConfig.ADDomain) : localConfigDao.LocalConfig.PartialSyncRoot,
                    Constants.ActiveDirectory.SearchFilters.AllUsers,
                    System.DirectoryServices.Protocols.SearchScope.Subtree,
                    attributesToReturn);

                // IncrementalValues asks for only the changed values of multi-valued attributes;
                // Int32.MaxValue passed as the control's attribute count leaves that limit
                // effectively uncapped.
                var dirSyncControl = new DirSyncRequestControl(searchDeltaToken,
                    System.DirectoryServices.Protocols.DirectorySynchronizationOptions.IncrementalValues,
                    Int32.MaxValue);

                searchRequest.Controls.Add(dirSyncControl);

                return (SearchResponse) ldapConnection.SendRequest(searchRequest);
            }
        }

        public ReadOnlyActiveDirectorySchemaPropertyCollection GetAllGroupSchemaAttributes ()
        {
            // This lookup always resolves ADDomain through DNS, ignoring the IP and hostname
            // settings, and uses the first address returned; exceptions reach the caller.
            IPAddress[] addresses = Dns.GetHostAddresses ( this.localConfigDao.LocalConfig.ADDomain );
            string port = !string.IsNullOrEmpty ( this.localConfigDao.LocalConfig.ADPort ) ? ":" + this.localConfigDao.LocalConfig.ADPort : string.Empty;

            DirectoryContext schemaConnection = new DirectoryContext ( DirectoryContextType.DirectoryServer , addresses [ 0 ] + port , 
                this.localConfigDao.LocalConfig.ADUsername , this.localConfigDao.LocalConfig.ADPassword );
            using ( ActiveDirectorySchema schema = ActiveDirectorySchema.GetSchema ( schemaConnection ) )
            using ( ActiveDirectorySchemaClass schemaClass = schema.FindClass ( "Group" ) )
            {
                return schemaClass.GetAllProperties ();
            }
        }


        /// <summary>
        /// Finds a group by GUID, then returns every user whose memberOf names that group; if the
        /// group is not found, the dereference below throws, the error is logged and null is
        /// returned.
        /// </summary>
        public SearchResultCollection GetUsersFromGroup ( string groupGuid )
        {
            DirectorySearcher searcher = this.CreateSearcher ();

            try
            {
                // The same searcher is reused: GetGroup sets its filter, and the filter assignment
                // below overwrites it.
                SearchResult group = GetGroup ( searcher , groupGuid );
                string dn = group.Properties [ "distinguishedname" ] [ 0 ].ToString ();

                // memberOf lists only direct memberships, so users reached through nested groups
                // are not matched here.
                searcher.Filter = "(&(objectCategory=user)(memberOf=" + EscapeFilterValue ( dn ) + "))";

                // Handed on undisposed: the caller enumerates it after this returns.
                return searcher.FindAll ();
            }
            catch ( Exception e )
            {
                LogUtil.Error ( "Error in GetUsersFromGroup: " , e );
            }
            finally
            {
                this.Close ();
            }

            return null;
        }


        /// <summary>
        /// Returns the single object whose distinguishedName matches, or null when none matches or
        /// the search fails.
        /// </summary>
        public SearchResult GetUserByDistinguishedName ( string distinguishedName )
        {
            DirectorySearcher searcher = this.CreateSearcher ();
            SearchResult results = null;

            try
            {
                searcher.Filter = "(&(distinguishedName=" + EscapeFilterValue ( distinguishedName ) + "))";
                results = searcher.FindOne ();
            }
            catch ( Exception e )
            {
                LogUtil.Error ( "Error getting user by distinguished name" , e );
            }
            finally
            {
                this.Close ();
            }

            return results;
        }

        /// <summary>
        /// Collects direct members of the group as SynchUser wrappers; on failure the error is
        /// logged and the list holds whatever was added before it.
        /// </summary>
        public IList< SynchUser > GetUsersFromGroupByDN ( string groupDistinguishedName )
        {
            DirectorySearcher searcher = this.CreateSearcher();
            IList< SynchUser > users = new List< SynchUser >();

            try
            {
                searcher.Filter = "(&(objectCategory=Person)(memberof=" + EscapeFilterValue ( groupDistinguishedName ) + "))";

                // The collection is disposed at the end of this block, which is why each result is
                // wrapped and copied out inside it.
                using ( SearchResultCollection searchResults = searcher.FindAll () )
                {
                    if ( searchResults != null )
                    {
                        LogUtil.Info ( "ActiveDirectoryDao_GetusersFromGroupByDN: returned " + searchResults.Count + " users." );

                    }

                    foreach ( SearchResult result in searchResults )
                    {
                        users.Add ( new SynchUser { BaseUser = result } );
                    }
                }
            }
            catch ( Exception e )
            {
                LogUtil.Error ( "Error in GetUsersFromGroupByDN" , e );
            }
            finally
            {
                this.Close ();
            }

            return users;
        }

        public IList<SynchUser> GetUsersFromGroupAndAllSubGroupsByDN ( string groupDistinguishedName )
        {
            DirectorySearcher searcher = this.CreateSearcher ();
            IList< SynchUser > users = new List< SynchUser >();

            try
            {
                // The matching rule OID is Active Directory's in-chain rule, which follows group
                // nesting transitively, so members of sub-groups at any depth also match.
                searcher.Filter = "(&(objectCategory=Person)(memberof:1.2.840.113556.1.4.1941:=" + EscapeFilterValue ( groupDistinguishedName ) + "))";

                using ( SearchResultCollection searchResults = searcher.FindAll () )
                {
                    if ( searchResults != null )
                    {
                        LogUtil.Info ( "ActiveDirectoryDao_GetUsersFromGroupAndAllSubGroupsByDN: returned " + searchResults.Count );
                    }

                    foreach ( SearchResult result in searchResults )
                    {
                        users.Add ( new SynchUser { BaseUser = result } );
                    }
                }
            }
            catch ( Exception e )
            {
                LogUtil.Error ( "ActiveDirectoryDao:GetUsersFromGroupAndAllSubGroupsByDN: Error" , e );
            }
            finally
            {
                this.Close ();
            }

            return users;
        }


        /// <summary>
        /// Returns every object with objectCategory Person; the paging set in CreateSearcher lets
        /// the result exceed the server's per-query size limit.
        /// </summary>
        public IList< SearchResult > GetUsers ()
        {
            DirectorySearcher searcher = this.CreateSearcher ();
            SearchResultCollection results = null;
            IList< SearchResult > users = new List< SearchResult >();

            try
            {
                searcher.Filter = "(&(objectCategory=Person))";

                using ( results = searcher.FindAll () )
                {
                    foreach ( SearchResult r in results )
                    {
                        users.Add ( r );
                    }
                }
            }
            catch ( Exception e )
            {
                LogUtil.Error ( "ActiveDirectoryDao_GetUsers: Error" , e );
            }
            finally
            {
                searcher = null;
                results = null;
                this.Close ();
            }
            return users;
        }

        public SearchResult GetGroup ( string guid )
        {
            DirectorySearcher searcher = this.CreateSearcher ();
            SearchResult group = null;

            try
            {
                group = GetGroup ( searcher , guid );

            }
            catch ( Exception e )
            {
                LogUtil.Error ( "ActiveDirectoryDao::GetGroup" , e );
            }
            finally
            {
                searcher = null;
                this.Close ();
            }

            return group;
        }


        /// <summary>
        /// queryText is used verbatim as the filter with no escaping, so callers must supply a
        /// complete, well-formed LDAP filter; failures yield an empty or partial list.
        /// </summary>
        public IList< SearchResult > ExecuteLDAPQuery ( string queryText )
        {
            DirectorySearcher searcher = this.CreateSearcher ();
            SearchResultCollection results = null;
            IList< SearchResult > userList = new List< SearchResult >();

            try
            {
                searcher.Filter = queryText;

                using ( results = searcher.FindAll () )
                {
                    foreach ( SearchResult r in results )
                    {
                        userList.Add ( r );
                    }
                }
            }
            catch ( Exception e )
            {
                LogUtil.Error ( "ActiveDirectoryDao::Error executing LDAP query." , e );
            }
            finally
            {
                searcher = null;
                results = null;
                this.Close ();
            }

            return userList;
        }

        /// <summary>
        /// Searches for a group by objectGUID, which AD stores as binary, so the filter must give
        /// it as escaped bytes; the input must have 32 hex digits once hyphens are removed, or the
        /// indexing below throws.
        /// </summary>
        private static SearchResult GetGroup ( DirectorySearcher searcher , string guid )
        {
            guid = guid.Replace ( "-" , "" );

            // Splits the hex string into two-character pairs, each prefixed with a backslash,
            // giving sixteen "\xx" byte escapes.
            string [] byteString = Enumerable.Range ( 0 , guid.Length ).Where ( x => x % 2 == 0 )
                .Select ( x => "\\" + guid.Substring ( x , 2 ) ).ToArray ();

            // The first three GUID fields are stored little-endian, so bytes 0-3 are reversed and
            // bytes 4-5 and 6-7 are swapped, while bytes 8-15 keep their order; for example
            // 00112233-4455-6677-8899-aabbccddeeff becomes
            // \33\22\11\00\55\44\77\66\88\99\aa\bb\cc\dd\ee\ff.
            string escapedGuid = byteString [ 3 ] + byteString [ 2 ] + byteString [ 1 ] + byteString [ 0 ]
                + byteString [ 5 ] + byteString [ 4 ] + byteString [ 7 ] + byteString [ 6 ] + byteString [ 8 ] + byteString [ 9 ]
                + byteString [ 10 ] + byteString [ 11 ] + byteString [ 12 ] + byteString [ 13 ] + byteString [ 14 ] + byteString [ 15 ];


            searcher.Filter = "(&(objectCategory=group)(objectGUID=" + escapedGuid + "))";

            return searcher.FindOne ();
        }

        /// <summary>
        /// Escapes the LDAP filter special characters backslash, asterisk, parentheses and NUL as a
        /// backslash plus two hex digits; for example a(b)* becomes a\28b\29\2a. Null or empty
        /// input is returned unchanged.
        /// </summary>
        private static string EscapeFilterValue ( string value )
        {
            if ( string.IsNullOrEmpty ( value ) )
            {
                return value;
            }

            StringBuilder builder = new StringBuilder ();

            foreach ( char c in value )
            {
                switch ( c )
                {
                    // Backslash is escaped too, so a backslash already in the input stays literal
                    // rather than starting an escape.
                    case '\\': builder.Append ( "\\5c" ); break;
                    case '*': builder.Append ( "\\2a" ); break;
                    case '(': builder.Append ( "\\28" ); break;
                    case ')': builder.Append ( "\\29" ); break;
                    case '\0': builder.Append ( "\\00" ); break;
                    default: builder.Append ( c ); break;
                }
            }

            return builder.ToString ();
        }

        /// <summary>
        /// Builds a domain PrincipalContext against one server address, chosen with the same
        /// precedence and port handling as CreateDirectoryContext.
        /// </summary>
        private PrincipalContext CreatePrincipalContext ()
        {
            IPAddress [] addresses = null; 
            
            if ( !string.IsNullOrEmpty ( this.localConfigDao.LocalConfig.ADIpAddress ) )
            {
                LogUtil.Info ( "Get DirectoryContext by ip address: " + this.localConfigDao.LocalConfig.ADIpAddress );

                addresses = new IPAddress [ 1 ];
                // IPAddress.Parse throws FormatException on a malformed address.
                addresses [ 0 ] = IPAddress.Parse ( this.localConfigDao.LocalConfig.ADIpAddress );
            }
            else if ( !string.IsNullOrEmpty ( this.localConfigDao.LocalConfig.ADHostname ) )
            {
                LogUtil.Info ( "Get Directory Context by hostname: " + this.localConfigDao.LocalConfig.ADHostname );
                addresses = Dns.GetHostAddresses ( this.localConfigDao.LocalConfig.ADHostname );
            }
            else
            {
                LogUtil.Info ( "Get DirectoryContext by domain: " + this.localConfigDao.LocalConfig.ADDomain );
                addresses = Dns.GetHostAddresses ( this.localConfigDao.LocalConfig.ADDomain );
            }

            string port = !string.IsNullOrEmpty ( this.localConfigDao.LocalConfig.ADPort ) ? ":" + this.localConfigDao.LocalConfig.ADPort : string.Empty;

            return new PrincipalContext ( ContextType.Domain, addresses [ 0 ] + port, this.localConfigDao.LocalConfig.ADUsername, this.localConfigDao.LocalConfig.ADPassword );
        }

        /// <summary>
        /// Each call overwrites the entry field, so each use must be paired with Close before the
        /// next call.
        /// </summary>
        private DirectorySearcher CreateSearcher ()
        {
            // ServerBind tells ADSI that the path names a specific server, here the domain name
            // itself.
            this.entry = new DirectoryEntry ( "LDAP://" + this.localConfigDao.LocalConfig.ADDomain , this.localConfigDao.LocalConfig.ADUsername ,
                this.localConfigDao.LocalConfig.ADPassword , AuthenticationTypes.ServerBind );

            DirectorySearcher searcher = new DirectorySearcher ( entry );
            // A non-zero PageSize turns on paged searching, so FindAll retrieves results beyond
            // the server's size limit in pages of 500.
            searcher.PageSize = 500;

            return searcher;
        }

        private DirectoryEntry CreateDirectoryEntry ()
        {
            this.entry = new DirectoryEntry ( "LDAP://" + this.localConfigDao.LocalConfig.ADDomain , this.localConfigDao.LocalConfig.ADUsername ,
                this.localConfigDao.LocalConfig.ADPassword , AuthenticationTypes.ServerBind );

            return this.entry;
        }

        /// <summary>
        /// Chooses the server by precedence: an explicit IP address first, then a hostname resolved
        /// by DNS, then the domain resolved by DNS; the first address is used, with ":port"
        /// appended when a port is configured.
        /// </summary>
        private DirectoryContext CreateDirectoryContext ()
        {
            IPAddress [] addresses = null;

            if ( !string.IsNullOrEmpty ( this.localConfigDao.LocalConfig.ADIpAddress ) )
            {
                LogUtil.Info ( "Get DirectoryContext by ip address: " + this.localConfigDao.LocalConfig.ADIpAddress );

                addresses = new IPAddress [ 1 ];
                addresses [ 0 ] = IPAddress.Parse ( this.localConfigDao.LocalConfig.ADIpAddress );
            }
            else if ( !string.IsNullOrEmpty ( this.localConfigDao.LocalConfig.ADHostname ) )
            {
                LogUtil.Info ( "Get Directory Context by hostname: " + this.localConfigDao.LocalConfig.ADHostname );
                addresses = Dns.GetHostAddresses ( this.localConfigDao.LocalConfig.ADHostname );
            }
            else
            {
                LogUtil.Info ( "Get DirectoryContext by domain: " + this.localConfigDao.LocalConfig.ADDomain );
                addresses = Dns.GetHostAddresses ( this.localConfigDao.LocalConfig.ADDomain );
            }

            string port = !string.IsNullOrEmpty ( this.localConfigDao.LocalConfig.ADPort ) ? ":" + this.localConfigDao.LocalConfig.ADPort : string.Empty;

            return new DirectoryContext ( DirectoryContextType.DirectoryServer , addresses [ 0 ] + port ,
                this.localConfigDao.LocalConfig.ADUsername , this.localConfigDao.LocalConfig.ADPassword );
        }

        /// <summary>
        /// Turns a dotted domain into a DN; for example corp.example.com gives
        /// DC=corp,DC=example,DC=com, and doubled dots produce empty DC= parts.
        /// </summary>
        private string BuildBaseDn(string domain)
        {
            string[] dcs = domain.Split('.');

            var path = string.Empty;
        
            foreach (var dc in dcs)
            {
                // The comma goes before every part except the first, so the result has no leading
                // or trailing separator.
                if(!string.IsNullOrEmpty(path)) 
                    path += ",";

                path += "DC=" + dc;
            }
            return path;
        }

        /// <summary>
        /// Releases the DirectoryEntry in the field, if any, and clears the field so later calls do
        /// not close it again.
        /// </summary>
        private void Close ()
        {
            if ( this.entry != null )
            {
                this.entry.Close ();
                this.entry = null;
            }
        }
    }
}
