// Stand-in for System.DirectoryServices (Windows' ADSI), with only the members that AdApiCOM calls.
// NuGet's System.DirectoryServices throws PlatformNotSupportedException on Linux, so the LDAP work is
// handed on to System.DirectoryServices.Protocols (OpenLDAP's libldap). The default server is the
// setting LDAP_SERVER (host or host:port, default localhost). A failure throws COMException with the
// HRESULT that Windows gives.
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.DirectoryServices.Protocols;
using Ldap = System.DirectoryServices.Protocols;

namespace System.DirectoryServices
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public enum SortDirection
    {
        Ascending = 0,
        Descending = 1
    }

    public enum ReferralChasingOption
    {
        None = 0,
        Subordinate = 0x20,
        External = 0x40,
        All = 0x60
    }

    public class SortOption
    {
        public SortOption(string propertyName, SortDirection direction)
        {
            PropertyName = propertyName;
            Direction = direction;
        }

        public string PropertyName { get; }

        public SortDirection Direction { get; }
    }

    /// <summary>
    /// One directory object, named by an ADSI path: "LDAP://host/DN", serverless "LDAP://DN", or
    /// "" and null for the default naming context of the default server. Without a user name it
    /// binds anonymously; with one, a simple bind with the name as given. Each read opens and closes
    /// its own connection, so Dispose has none left to release.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        string server;
        string dn;
        NetworkCredential credential;
        PropertyCollection properties;

        public DirectoryEntry(string path)
            : this(path, null, null)
        {
        }

        public DirectoryEntry(string path, string username, string password)
        {
            string rest = path ?? "";
            if (rest.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                rest = rest.Substring("LDAP://".Length);
            int slash = rest.IndexOf('/');
            if (slash >= 0 && rest.IndexOf('=', 0, slash) < 0)
            {
                server = rest.Substring(0, slash);
                rest = rest.Substring(slash + 1);
            }
            else
            {
                server = Environment.GetEnvironmentVariable("LDAP_SERVER");
                if (string.IsNullOrEmpty(server))
                    server = "localhost";
            }
            dn = rest.Length > 0 ? rest : null;
            if (username != null)
                credential = new NetworkCredential(username, password);
        }

        /// <summary>
        /// The entry dn on the server and with the credentials of another, as SearchResult gives it.
        /// </summary>
        internal DirectoryEntry(DirectoryEntry root, string dn)
        {
            server = root.server;
            credential = root.credential;
            this.dn = dn;
        }

        /// <summary>
        /// The entry's DN; null for the default naming context until Connect has read it.
        /// </summary>
        internal string Dn
        {
            get { return dn; }
        }

        /// <summary>
        /// All attributes of the entry, read from the server on first use. objectGUID and objectSid
        /// come as byte[], every other value as a string.
        /// </summary>
        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                {
                    using (LdapConnection connection = Connect())
                    {
                        SearchRequest request = new SearchRequest(dn, "(objectClass=*)", Ldap.SearchScope.Base, null);
                        properties = new PropertyCollection(Send(connection, request).Entries[0]);
                    }
                }
                return properties;
            }
        }

        /// <summary>
        /// The entry's most specific class: the last objectClass value.
        /// </summary>
        public string SchemaClassName
        {
            get
            {
                PropertyValueCollection classes = Properties["objectClass"];
                return classes.Count > 0 ? classes[classes.Count - 1].ToString() : null;
            }
        }

        /// <summary>
        /// A bound connection; a null dn becomes the server's defaultNamingContext here.
        /// </summary>
        internal LdapConnection Connect()
        {
            string host = server;
            int port;
            int colon = server.LastIndexOf(':');
            if (colon > 0 && int.TryParse(server.Substring(colon + 1), out port))
                host = server.Substring(0, colon);
            else
                port = 389;
            LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(host, port));
            try
            {
                connection.SessionOptions.ProtocolVersion = 3;
                connection.AuthType = credential == null ? AuthType.Anonymous : AuthType.Basic;
                if (credential == null)
                    connection.Bind();
                else
                    connection.Bind(credential);
                if (dn == null)
                {
                    SearchRequest request = new SearchRequest("", "(objectClass=*)", Ldap.SearchScope.Base, "defaultNamingContext");
                    dn = Send(connection, request).Entries[0].Attributes["defaultNamingContext"][0].ToString();
                }
                return connection;
            }
            catch (DirectoryException e)
            {
                connection.Dispose();
                throw ToComException(e);
            }
            catch (COMException)
            {
                connection.Dispose();
                throw;
            }
        }

        internal static SearchResponse Send(LdapConnection connection, SearchRequest request)
        {
            try
            {
                return (SearchResponse)connection.SendRequest(request);
            }
            catch (DirectoryException e)
            {
                throw ToComException(e);
            }
        }

        /// <summary>
        /// Maps the LDAP result to the HRESULT that ADSI gives: no such object 0x80072030, wrong user
        /// name or password 0x8007052E, server not reachable 0x8007203A, anything else E_FAIL.
        /// </summary>
        static COMException ToComException(DirectoryException e)
        {
            int code = -1;
            if (e is LdapException)
                code = ((LdapException)e).ErrorCode;
            else if (e is DirectoryOperationException && ((DirectoryOperationException)e).Response != null)
                code = (int)((DirectoryOperationException)e).Response.ResultCode;
            uint hresult;
            switch (code)
            {
                case 32: hresult = 0x80072030; break;
                case 49: hresult = 0x8007052E; break;
                case 81: hresult = 0x8007203A; break;
                default: hresult = 0x80004005; break;
            }
            return new COMException(e.Message, unchecked((int)hresult));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The attributes of an entry by name, ignoring case. A missing attribute is an empty
    /// collection, never null.
    /// </summary>
    public class PropertyCollection
    {
        Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(SearchResultEntry entry)
        {
            foreach (DirectoryAttribute attribute in entry.Attributes.Values)
            {
                bool binary = string.Equals(attribute.Name, "objectGUID", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(attribute.Name, "objectSid", StringComparison.OrdinalIgnoreCase);
                List<object> list = new List<object>(binary ? attribute.GetValues(typeof(byte[])) : attribute.GetValues(typeof(string)));
                values[attribute.Name] = new PropertyValueCollection(list);
            }
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection value;
                return values.TryGetValue(propertyName, out value) ? value : new PropertyValueCollection(new List<object>());
            }
        }
    }

    public class PropertyValueCollection : IEnumerable
    {
        List<object> values;

        internal PropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        public int Count
        {
            get { return values.Count; }
        }

        public object this[int index]
        {
            get { return values[index]; }
        }

        /// <summary>
        /// Null for no value, the value for one, and object[] for several.
        /// </summary>
        public object Value
        {
            get
            {
                if (values.Count == 0)
                    return null;
                return values.Count == 1 ? values[0] : values.ToArray();
            }
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }

    /// <summary>
    /// FindAll opens and closes its own connection, so Dispose has none left to release.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher()
        {
            Filter = "(objectClass=*)";
            SearchScope = SearchScope.Subtree;
            ReferralChasing = ReferralChasingOption.External;
        }

        /// <summary>
        /// Null searches the default naming context of the default server.
        /// </summary>
        public DirectoryEntry SearchRoot { get; set; }

        public string Filter { get; set; }

        public SearchScope SearchScope { get; set; }

        /// <summary>
        /// Asks for attribute names only (types only).
        /// </summary>
        public bool PropertyNamesOnly { get; set; }

        /// <summary>
        /// Kept, but no referral is chased: the only one this domain gives is Samba's reference to
        /// the configuration partition, which names the DNS domain (ldap://example.com/...), a
        /// public host that is not this domain controller.
        /// </summary>
        public ReferralChasingOption ReferralChasing { get; set; }

        /// <summary>
        /// A server-side sort request; null for none.
        /// </summary>
        public SortOption Sort { get; set; }

        /// <summary>
        /// Nonzero pages through the results, and FindAll fetches every page; 0 is one request.
        /// </summary>
        public int PageSize { get; set; }

        public int SizeLimit { get; set; }

        public SearchResultCollection FindAll()
        {
            DirectoryEntry root = SearchRoot ?? new DirectoryEntry(null);
            List<SearchResult> results = new List<SearchResult>();
            using (LdapConnection connection = root.Connect())
            {
                connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                SearchRequest request = new SearchRequest(root.Dn, Filter, (Ldap.SearchScope)SearchScope, null);
                request.TypesOnly = PropertyNamesOnly;
                request.SizeLimit = SizeLimit;
                if (Sort != null)
                    request.Controls.Add(new SortRequestControl(Sort.PropertyName, Sort.Direction == SortDirection.Descending));
                PageResultRequestControl paging = null;
                if (PageSize > 0)
                {
                    paging = new PageResultRequestControl(PageSize);
                    request.Controls.Add(paging);
                }
                while (true)
                {
                    SearchResponse response = DirectoryEntry.Send(connection, request);
                    foreach (SearchResultEntry entry in response.Entries)
                        results.Add(new SearchResult(root, entry.DistinguishedName));
                    PageResultResponseControl page = null;
                    foreach (DirectoryControl control in response.Controls)
                        page = control as PageResultResponseControl ?? page;
                    if (paging == null || page == null || page.Cookie.Length == 0)
                        break;
                    paging.Cookie = page.Cookie;
                }
            }
            return new SearchResultCollection(results);
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        DirectoryEntry root;
        string dn;

        internal SearchResult(DirectoryEntry root, string dn)
        {
            this.root = root;
            this.dn = dn;
        }

        /// <summary>
        /// A new entry for the found object, on the same server and with the search root's
        /// credentials.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(root, dn);
        }
    }

    /// <summary>
    /// FindAll reads every result before it returns, so the collection can be enumerated any number
    /// of times, and Dispose has no connection left to release.
    /// </summary>
    public class SearchResultCollection : IEnumerable, IDisposable
    {
        List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public int Count
        {
            get { return results.Count; }
        }

        public SearchResult this[int index]
        {
            get { return results[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return results.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
