// Stand-in for Active Directory and Windows' System.DirectoryServices.AccountManagement client:
// group principals found in the directory of LdifDirectory. The server name addresses this one
// directory.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public class PrincipalContext
    {
        internal readonly string UserName;
        internal readonly string Password;

        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            UserName = userName;
            Password = password;
        }
    }

    public class Principal
    {
        internal PrincipalContext Context { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string DistinguishedName { get; internal set; }

        public Guid? Guid { get; internal set; }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context)
        {
            Context = context;
        }
    }

    public class PrincipalSearcher
    {
        private readonly Principal queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            this.queryFilter = queryFilter;
        }

        /// <summary>
        /// Binds with the context's account and finds every group of the directory.
        /// </summary>
        public PrincipalSearchResult<Principal> FindAll()
        {
            // The library matches the properties set on the query filter, such as Name; this stub
            // ignores them and returns every entry whose objectClass is group.
            List<DirectoryObject> objects = LdifDirectory.Bind(queryFilter.Context.UserName, queryFilter.Context.Password);
            return new PrincipalSearchResult<Principal>(LdifDirectory.Search(objects, "(objectClass=group)")
                .Select(o => new GroupPrincipal(queryFilter.Context)
                {
                    Name = o.First("name"),
                    DisplayName = o.First("displayName"),
                    DistinguishedName = o.Dn,
                    Guid = o.Values("objectGUID").OfType<byte[]>().Select(b => (Guid?)new Guid(b)).FirstOrDefault()
                }).ToList<Principal>());
        }
    }

    /// <summary>
    /// As with a live result set, enumerating it after Dispose throws.
    /// </summary>
    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> results;
        private bool disposed;

        internal PrincipalSearchResult(List<T> results)
        {
            this.results = results;
        }

        public IEnumerator<T> GetEnumerator()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            return results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
