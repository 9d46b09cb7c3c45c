// Directory client replacement (stand-in, used off Windows, where System.DirectoryServices and
// AccountManagement throw PlatformNotSupportedException): the connection that its searcher,
// schema and principal types share, doing real LDAP work through System.DirectoryServices.Protocols.
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;

namespace System.DirectoryServices
{
    internal static class LdapSession
    {
        private static readonly string[] BinaryAttributes = { "objectGUID", "objectSid" };

        /// <summary>
        /// Binds to "host[:port]"; a user@domain name binds, as Active Directory lets it, with the
        /// DN of the entry whose userPrincipalName it is.
        /// </summary>
        internal static LdapConnection Open(string server, string username, string password)
        {
            string[] hostAndPort = server.Split(':');
            var connection = new LdapConnection(new LdapDirectoryIdentifier(hostAndPort[0], hostAndPort.Length > 1 ? int.Parse(hostAndPort[1]) : 389));
            connection.SessionOptions.ProtocolVersion = 3;
            connection.AuthType = AuthType.Anonymous;
            string bindName = username;
            if (username.Contains('@') && !username.Contains('='))
            {
                var owners = Search(connection, NamingContext(connection), "(userPrincipalName=" + username + ")", SearchScope.Subtree, "1.1");
                bindName = owners.Count > 0 ? owners[0].DistinguishedName : username;
            }
            connection.AuthType = AuthType.Basic;
            connection.Bind(new NetworkCredential(bindName, password));
            return connection;
        }

        internal static string NamingContext(LdapConnection connection)
        {
            return RootDse(connection, "defaultNamingContext");
        }

        internal static string RootDse(LdapConnection connection, string attribute)
        {
            return Search(connection, "", "(objectClass=*)", SearchScope.Base, attribute)[0].Attributes[attribute][0].ToString();
        }

        internal static SearchResultEntryCollection Search(LdapConnection connection, string baseDn, string filter, SearchScope scope, params string[] attributes)
        {
            return ((SearchResponse)connection.SendRequest(new SearchRequest(baseDn, filter, scope, attributes))).Entries;
        }

        /// <summary>
        /// Binary attributes come back as byte[], every other value as a string.
        /// </summary>
        internal static SearchResult ToResult(SearchResultEntry entry)
        {
            var properties = new ResultPropertyCollection();
            foreach (string name in entry.Attributes.AttributeNames)
            {
                bool binary = BinaryAttributes.Contains(name, StringComparer.OrdinalIgnoreCase);
                properties.Add(name, entry.Attributes[name].GetValues(binary ? typeof(byte[]) : typeof(string)));
            }
            return new SearchResult(properties);
        }
    }
}
