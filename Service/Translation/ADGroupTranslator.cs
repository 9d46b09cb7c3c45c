/*
 * Converts directory group search results into ADGroup records, one per input and in input order,
 * from either raw LDAP results or principal results. Both overloads fill the same three fields.
 * The raw overload needs objectGUID, cn and distinguishedname on every result and stops with an
 * exception at the first one that lacks any of them.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;

namespace Melravia.PureAccess.ADPod.Service.Translation
{
    /// <summary>
    /// Turns the groups of either directory path into the same ADGroup fields; ObjectGUID is
    /// new Guid(objectGUID bytes), as Principal.Guid gives it.
    /// </summary>
    public class ADGroupTranslator
    {
        public List<ADGroup> Translate(SearchResultCollection results)
        {
            var groups = new List<ADGroup>();
            foreach (SearchResult result in results)
            {
                // Takes each attribute's first value; a missing attribute makes [0] throw, and the
                // whole list is lost.
                groups.Add(new ADGroup
                {
                    ObjectGUID = new System.Guid((byte[])result.Properties["objectGUID"][0]).ToString(),
                    Name = result.Properties["cn"][0].ToString(),
                    DistinguishedName = result.Properties["distinguishedname"][0].ToString()
                });
            }
            return groups;
        }

        public List<ADGroup> Translate(PrincipalSearchResult<Principal> results)
        {
            var groups = new List<ADGroup>();
            foreach (Principal principal in results)
            {
                groups.Add(new ADGroup
                {
                    ObjectGUID = principal.Guid.ToString(),
                    Name = principal.Name,
                    DistinguishedName = principal.DistinguishedName
                });
            }
            return groups;
        }
    }
}
