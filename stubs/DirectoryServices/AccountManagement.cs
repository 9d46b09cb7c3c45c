// Directory client replacement (stand-in, used off Windows): the System.DirectoryServices.AccountManagement
// types that the service calls, finding groups through the replacement DirectorySearcher.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain,
        ApplicationDirectory
    }

    /// <summary>
    /// The directory at name ("host[:port]"), read as the given user.
    /// </summary>
    public class PrincipalContext
    {
        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            this.ContextType = contextType;
            this.Name = name;
            this.UserName = userName;
            this.Password = password;
        }

        public ContextType ContextType { get; }
        public string Name { get; }
        internal string UserName { get; }
        internal string Password { get; }
    }

    public abstract class Principal
    {
        protected Principal(PrincipalContext context)
        {
            this.Context = context;
        }

        public PrincipalContext Context { get; }
        public Guid? Guid { get; internal set; }
        public string Name { get; set; }
        public string DistinguishedName { get; internal set; }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context) : base(context)
        {
        }
    }

    /// <summary>
    /// Finds the principals of the query filter's kind; groups are the kind the service asks for.
    /// </summary>
    public class PrincipalSearcher
    {
        private readonly Principal queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            this.queryFilter = queryFilter;
        }

        public PrincipalSearchResult<Principal> FindAll()
        {
            var context = this.queryFilter.Context;
            var searcher = new DirectorySearcher(new DirectoryEntry("LDAP://" + context.Name, context.UserName, context.Password));
            searcher.Filter = "(objectClass=group)";
            var principals = new List<Principal>();
            foreach (SearchResult result in searcher.FindAll())
            {
                principals.Add(new GroupPrincipal(context)
                {
                    Guid = new Guid((byte[])result.Properties["objectGUID"][0]),
                    Name = result.Properties["cn"][0].ToString(),
                    DistinguishedName = result.Properties["distinguishedName"][0].ToString()
                });
            }
            return new PrincipalSearchResult<Principal>(principals);
        }
    }

    public class PrincipalSearchResult<T> : ReadOnlyCollection<T>, IDisposable
    {
        internal PrincipalSearchResult(IList<T> principals) : base(principals)
        {
        }

        // The results are read in full when the search runs, so there is nothing left to release.
        public void Dispose()
        {
        }
    }
}
