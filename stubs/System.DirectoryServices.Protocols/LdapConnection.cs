// Stand-in for Active Directory and Windows' System.DirectoryServices.Protocols client: LDAP
// requests with the DirSync control, answered from the directory of LdifDirectory. The server
// and port address this one directory; nothing opens a socket.
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType
    {
        Ntlm = 3
    }

    public enum SearchScope
    {
        Subtree = 2
    }

    public enum DirectorySynchronizationOptions : long
    {
        IncrementalValues = 0x80000000
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server, int portNumber, bool fullyQualifiedDnsHostName, bool connectionless)
        {
        }
    }

    public class LdapSessionOptions
    {
        public int ProtocolVersion { get; set; }
    }

    public class LdapConnection : IDisposable
    {
        public LdapConnection(LdapDirectoryIdentifier identifier)
        {
            SessionOptions = new LdapSessionOptions();
        }

        public AuthType AuthType { get; set; }

        public NetworkCredential Credential { get; set; }

        public LdapSessionOptions SessionOptions { get; }

        public void Bind()
        {
            LdifDirectory.Bind(Credential?.UserName, Credential?.Password);
        }

        /// <summary>
        /// Searches under the request's base DN. With a DirSync cookie only the entries whose
        /// uSNChanged is above the one the cookie recorded come back; the new cookie records the
        /// highest uSNChanged of the directory.
        /// </summary>
        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            var search = (SearchRequest)request;
            List<DirectoryObject> objects = LdifDirectory.Bind(Credential?.UserName, Credential?.Password);
            if (LdifDirectory.Find(objects, search.DistinguishedName) == null)
            {
                // A missing base DN throws InvalidOperationException here, where the library
                // raises DirectoryOperationException.
                throw new InvalidOperationException("There is no such object on the server: " + search.DistinguishedName);
            }

            DirSyncRequestControl dirSync = search.Controls.OfType<DirSyncRequestControl>().FirstOrDefault();
            long since = dirSync?.Cookie == null ? long.MinValue : BitConverter.ToInt64(dirSync.Cookie, 0);
            var response = new SearchResponse();
            // The search scope and attribute list are ignored: the base entry and everything
            // beneath it can match, and each entry carries only its DN, not the attributes the
            // library would return.
            response.Entries.AddRange(LdifDirectory.Search(objects, search.Filter)
                .Where(o => o.Dn.EndsWith("," + search.DistinguishedName, StringComparison.OrdinalIgnoreCase) || LdifDirectory.Same(o.Dn, search.DistinguishedName))
                .Where(o => UpdateSequenceNumber(o) > since)
                .Select(o => new SearchResultEntry(o.Dn)));
            if (dirSync != null)
            {
                long highest = Math.Max(since, objects.Max(o => UpdateSequenceNumber(o)));
                // MoreData is always false here, while the library sets it when the server has
                // more changes left to page.
                response.Controls = new DirectoryControl[] { new DirSyncResponseControl(BitConverter.GetBytes(highest), false) };
            }
            return response;
        }

        public void Dispose()
        {
        }

        private static long UpdateSequenceNumber(DirectoryObject found)
        {
            return long.Parse(found.First("uSNChanged") ?? "0");
        }
    }

    public abstract class DirectoryRequest
    {
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Controls = new List<DirectoryControl>();
        }

        internal string DistinguishedName { get; }

        internal string Filter { get; }

        public List<DirectoryControl> Controls { get; }
    }

    public class DirectoryControl
    {
    }

    public class DirSyncRequestControl : DirectoryControl
    {
        public DirSyncRequestControl(byte[] cookie, DirectorySynchronizationOptions option, int attributeCount)
        {
            Cookie = cookie;
        }

        internal byte[] Cookie { get; }
    }

    public class DirSyncResponseControl : DirectoryControl
    {
        internal DirSyncResponseControl(byte[] cookie, bool moreData)
        {
            Cookie = cookie;
            MoreData = moreData;
        }

        public byte[] Cookie { get; }

        public bool MoreData { get; }
    }

    public abstract class DirectoryResponse
    {
    }

    public class SearchResponse : DirectoryResponse
    {
        internal SearchResponse()
        {
            Controls = new DirectoryControl[0];
            Entries = new List<SearchResultEntry>();
        }

        public DirectoryControl[] Controls { get; internal set; }

        public List<SearchResultEntry> Entries { get; }
    }

    public class SearchResultEntry
    {
        internal SearchResultEntry(string distinguishedName)
        {
            DistinguishedName = distinguishedName;
        }

        public string DistinguishedName { get; }
    }
}
