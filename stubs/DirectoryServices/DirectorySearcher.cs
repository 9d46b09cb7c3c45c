// Directory client replacement (stand-in, used off Windows): the System.DirectoryServices search
// types that the service calls, with those members only, over LDAP through LdapSession.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// A path "LDAP://server[:port][/base DN]"; without a base DN the search starts at the
    /// server's default naming context.
    /// </summary>
    public class DirectoryEntry
    {
        public DirectoryEntry(string path, string username, string password)
        {
            this.Path = path;
            this.Username = username;
            this.Password = password;
        }

        public string Path { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class DirectorySearcher
    {
        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.SearchRoot = searchRoot;
        }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; } = "(objectClass=*)";

        public SearchResult FindOne()
        {
            var results = this.FindAll();
            return results.Count > 0 ? results[0] : null;
        }

        public SearchResultCollection FindAll()
        {
            string[] path = this.SearchRoot.Path.Substring("LDAP://".Length).Split('/', 2);
            using (var connection = LdapSession.Open(path[0], this.SearchRoot.Username, this.SearchRoot.Password))
            {
                string baseDn = path.Length > 1 ? path[1] : LdapSession.NamingContext(connection);
                var entries = LdapSession.Search(connection, baseDn, this.Filter, SearchScope.Subtree);
                return new SearchResultCollection(entries.Cast<SearchResultEntry>().Select(LdapSession.ToResult).ToList());
            }
        }
    }

    public class SearchResult
    {
        internal SearchResult(ResultPropertyCollection properties)
        {
            this.Properties = properties;
        }

        public ResultPropertyCollection Properties { get; }
    }

    public class SearchResultCollection : ReadOnlyCollection<SearchResult>, IDisposable
    {
        internal SearchResultCollection(IList<SearchResult> results) : base(results)
        {
        }

        // The results are read in full when the search runs, so there is nothing left to release.
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Attribute names are case-insensitive; a name the entry lacks gives an empty collection.
    /// </summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> values = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public ResultPropertyValueCollection this[string name]
        {
            get { return this.values.TryGetValue(name, out var found) ? found : new ResultPropertyValueCollection(new object[0]); }
        }

        internal void Add(string name, object[] attributeValues)
        {
            this.values[name] = new ResultPropertyValueCollection(attributeValues);
        }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollection<object>
    {
        internal ResultPropertyValueCollection(IList<object> values) : base(values)
        {
        }
    }
}
