/*
 * Reads the directory through three client APIs: DirectorySearcher for queries, the schema API for
 * attribute names, and a raw LdapConnection with the DirSync control for change tracking. Group
 * membership is resolved with memberOf filters. The recursive variant walks nested groups breadth
 * first, reusing the single-level query for each group.
 */
namespace Melravia.PureAccess.ADPod.Data
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.DirectoryServices.AccountManagement;
    using System.DirectoryServices.ActiveDirectory;
    using System.DirectoryServices.Protocols;
    using System.Linq;
    using System.Net;
    using Melravia.PureAccess.ADPod.Entity;
    using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
    using Melravia.PureAccess.ADPod.Service.ActiveDirectory;
    using LdapScope = System.DirectoryServices.Protocols.SearchScope;

    /// <summary>
    /// Reads the directory at ADDomain ("host" or "host:port") as ADUsername. Like the platform
    /// DAO, it reads the settings at each call.
    /// </summary>
    public class ActiveDirectoryDao : IActiveDirectoryDao
    {
        /// <summary>
        /// Supplies host, user and password. Config reads its LocalConfig on every access instead
        /// of copying the values.
        /// </summary>
        private readonly ILocalConfigDao localConfigDao;

        public ActiveDirectoryDao(ILocalConfigDao localConfigDao)
        {
            this.localConfigDao = localConfigDao;
        }

        private LocalConfigEntity Config
        {
            get { return this.localConfigDao.LocalConfig; }
        }

        private DirectorySearcher CreateSearcher()
        {
            return new DirectorySearcher(new DirectoryEntry("LDAP://" + Config.ADDomain, Config.ADUsername, Config.ADPassword));
        }

        private ActiveDirectorySchemaClass FindSchemaClass(string name)
        {
            // The DirectoryServer context type ties the schema lookup to the configured host.
            var context = new DirectoryContext(DirectoryContextType.DirectoryServer, Config.ADDomain, Config.ADUsername, Config.ADPassword);
            return ActiveDirectorySchema.GetSchema(context).FindClass(name);
        }

        /// <summary>
        /// The service account's own entry, or null when the directory does not hold it.
        /// </summary>
        public SearchResult TestConnection()
        {
            return ActiveDirectorySearcher.GetUser(this.CreateSearcher(), Config.ADUsername);
        }

        public IList<string> GetAllSchemaAttributes()
        {
            var names = new List<string>();
            // Collects the name of every attribute the user class may hold, including inherited
            // ones, in the order the schema API gives them, without sorting.
            foreach (ActiveDirectorySchemaProperty property in this.FindSchemaClass("user").GetAllProperties())
            {
                names.Add(property.Name);
            }
            return names;
        }

        public ReadOnlyActiveDirectorySchemaPropertyCollection GetAllGroupSchemaAttributes()
        {
            return this.FindSchemaClass("group").GetAllProperties();
        }

        public SearchResultCollection GetAllGroups()
        {
            return ActiveDirectorySearcher.GetAllGroups(this.CreateSearcher());
        }

        /// <summary>
        /// Asks for the users changed since the token with the DirSync control, bound by the
        /// service account's DN from the naming context's root.
        /// </summary>
        public SearchResponse GetChangesFromAD(string[] attributesToReturn, byte[] searchDeltaToken)
        {
            // Simple (Basic) binding takes the account's DN rather than the configured username,
            // so the DN is looked up first. If TestConnection finds no entry, this line throws
            // NullReferenceException.
            string accountDN = this.TestConnection().Properties["distinguishedname"][0].ToString();
            using (var connection = new LdapConnection(new LdapDirectoryIdentifier(Config.ADDomain)))
            {
                // Request controls such as DirSync need LDAP version 3.
                connection.SessionOptions.ProtocolVersion = 3;
                connection.AuthType = AuthType.Basic;
                connection.Credential = new NetworkCredential(accountDN, Config.ADPassword);
                // An empty base with Base scope reads the root DSE, which names the default naming
                // context used as the search base below.
                var rootDse = (SearchResponse)connection.SendRequest(new SearchRequest("", "(objectClass=*)", LdapScope.Base, "defaultNamingContext"));
                string namingContext = rootDse.Entries[0].Attributes["defaultNamingContext"][0].ToString();
                var request = new SearchRequest(namingContext, "(objectCategory=user)", LdapScope.Subtree, attributesToReturn);
                // A null token asks DirSync for a full read. The caller takes the next token from
                // the DirSyncResponseControl in the returned response.
                request.Controls.Add(new DirSyncRequestControl(searchDeltaToken, DirectorySynchronizationOptions.None));
                // The response is returned after the connection is disposed; SendRequest has
                // already read its entries into memory.
                return (SearchResponse)connection.SendRequest(request);
            }
        }

        public SearchResult GetGroup(string guid)
        {
            return ActiveDirectorySearcher.GetGroup(this.CreateSearcher(), guid);
        }

        public SearchResultCollection GetUsersFromGroup(string groupGuid)
        {
            return ActiveDirectorySearcher.GetUsersFromGroup(this.CreateSearcher(), groupGuid);
        }

        public IList<SynchUser> GetUsersFromGroupByDN(string groupDistinguishedName)
        {
            // Returns only direct members, so a user in a nested group is not included. Each
            // user's Groups starts empty for the caller to fill.
            return this.FindMembers("user", groupDistinguishedName).Select(user => new SynchUser { BaseUser = user }).ToList();
        }

        /// <summary>
        /// Walks the member groups with plain LDAP, each group once, and gives each user once.
        /// </summary>
        public IList<SynchUser> GetUsersFromGroupAndAllSubGroupsByDN(string groupDistinguishedName)
        {
            // Keyed by DN, ignoring case, so a user reached through two groups is kept once, and
            // the first one found wins.
            var users = new Dictionary<string, SynchUser>(StringComparer.OrdinalIgnoreCase);
            // The start group is marked visited before the walk. Example: A holds B and B holds A.
            // A is dequeued and B is queued; when B is dequeued, A is already visited, so the loop
            // ends.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { groupDistinguishedName };
            var pending = new Queue<string>(visited);
            while (pending.Count > 0)
            {
                string group = pending.Dequeue();
                foreach (var user in this.GetUsersFromGroupByDN(group))
                {
                    users.TryAdd(DistinguishedName(user.BaseUser), user);
                }
                foreach (var subGroup in this.FindMembers("group", group))
                {
                    if (visited.Add(DistinguishedName(subGroup)))
                        pending.Enqueue(DistinguishedName(subGroup));
                }
            }
            // The order is the dictionary's enumeration order, which may differ from the order in
            // which users were found.
            return users.Values.ToList();
        }

        public SearchResult GetUserByDistinguishedName(string distinguishedName)
        {
            var searcher = this.CreateSearcher();
            searcher.Filter = "(&(objectCategory=user)(distinguishedName=" + ActiveDirectorySearcher.EscapeLdapFilterValue(distinguishedName) + "))";
            // FindOne gives null when no user has that DN.
            return searcher.FindOne();
        }

        public IList<SearchResult> GetUsers()
        {
            // The collection is copied to a list before it is disposed, because
            // SearchResultCollection holds resources that Dispose releases.
            using (var results = ActiveDirectorySearcher.GetAllUsers(this.CreateSearcher()))
                return results.Cast<SearchResult>().ToList();
        }

        public IList<SearchResult> ExecuteLDAPQuery(string queryText)
        {
            var searcher = this.CreateSearcher();
            // queryText becomes the whole filter unchanged, so callers must escape any values they
            // put into it.
            searcher.Filter = queryText;
            using (var results = searcher.FindAll())
                return results.Cast<SearchResult>().ToList();
        }

        public PrincipalSearchResult<Principal> GetAllGroupsUsingPrincipal()
        {
            // The returned result is disposable and owned by the caller.
            var context = new PrincipalContext(ContextType.Domain, Config.ADDomain, Config.ADUsername, Config.ADPassword);
            return new PrincipalSearcher(new GroupPrincipal(context)).FindAll();
        }

        private IList<SearchResult> FindMembers(string objectCategory, string groupDistinguishedName)
        {
            // memberOf lists only direct memberships, so this finds members one level down; the
            // recursive walk calls it once per group.
            return this.ExecuteLDAPQuery("(&(objectCategory=" + objectCategory + ")(memberOf=" + ActiveDirectorySearcher.EscapeLdapFilterValue(groupDistinguishedName) + "))");
        }

        private static string DistinguishedName(SearchResult result)
        {
            // Takes the first value; a missing attribute makes the index throw.
            return result.Properties["distinguishedname"][0].ToString();
        }
    }
}
