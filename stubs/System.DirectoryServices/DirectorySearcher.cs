// Stand-in for Active Directory and Windows' System.DirectoryServices client: entries, searchers
// and results over the directory of LdifDirectory. Server names address this one directory.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices
{
    public enum AuthenticationTypes
    {
        ServerBind = 512
    }

    public class DirectoryEntry
    {
        internal readonly string Username;
        internal readonly string Password;

        /// <summary>
        /// The path and authentication type are ignored, so FindAll searches every entry, where the
        /// library searches only beneath the object the path names.
        /// </summary>
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            Username = username;
            Password = password;
        }

        public void Close()
        {
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
            Filter = "(objectClass=*)";
        }

        public string Filter { get; set; }

        public int PageSize { get; set; }

        /// <summary>
        /// Binds with the entry's account, then searches the whole directory.
        /// </summary>
        public SearchResultCollection FindAll()
        {
            List<DirectoryObject> objects = LdifDirectory.Bind(searchRoot.Username, searchRoot.Password);
            return new SearchResultCollection(LdifDirectory.Search(objects, Filter).Select(o => new SearchResult(o)).ToList());
        }

        public SearchResult FindOne()
        {
            using (SearchResultCollection results = FindAll())
            {
                return results.Count > 0 ? results.Results[0] : null;
            }
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        internal SearchResult(DirectoryObject found)
        {
            Properties = new ResultPropertyCollection(found);
        }

        public ResultPropertyCollection Properties { get; }
    }

    /// <summary>
    /// Attribute names are looked up case-insensitively; an absent one gives no values.
    /// </summary>
    public class ResultPropertyCollection
    {
        private readonly DirectoryObject found;

        internal ResultPropertyCollection(DirectoryObject found)
        {
            this.found = found;
        }

        public ResultPropertyValueCollection this[string name]
        {
            get { return new ResultPropertyValueCollection(found.Values(name)); }
        }

        public bool Contains(string propertyName)
        {
            return found.Attributes.ContainsKey(propertyName);
        }
    }

    public class ResultPropertyValueCollection
    {
        private readonly List<object> values;

        internal ResultPropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        public object this[int index]
        {
            get { return values[index]; }
        }

        public int Count
        {
            get { return values.Count; }
        }
    }

    /// <summary>
    /// As with a live result set, enumerating it after Dispose throws.
    /// </summary>
    public class SearchResultCollection : IEnumerable, IDisposable
    {
        internal readonly List<SearchResult> Results;
        private bool disposed;

        internal SearchResultCollection(List<SearchResult> results)
        {
            Results = results;
        }

        public int Count
        {
            get { return Results.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            return Results.GetEnumerator();
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
