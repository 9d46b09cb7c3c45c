/*
 * Builds LDAP filter strings for users, groups and group members and runs them on a
 * DirectorySearcher the caller supplies. Each method overwrites the searcher's Filter, so one
 * searcher can be reused across calls but keeps only the last filter. Root, scope and other
 * searcher settings stay as the caller set them.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Text;

namespace Melravia.PureAccess.ADPod.Service.ActiveDirectory
{
    public class ActiveDirectorySearcher
    {

        public static SearchResult GetUser(DirectorySearcher searcher, string username)
        {
            searcher.Filter = "(&(userPrincipalName=" + EscapeLdapFilterValue(username) + "))";
            return searcher.FindOne();
        }

        public static SearchResultCollection GetAllGroups(DirectorySearcher searcher)
        {
            searcher.Filter = "(&(objectCategory=group))";
            return searcher.FindAll();
        }

        public static SearchResult GetGroup(DirectorySearcher searcher, string guid)
        {
            guid = guid.Replace("-", "");
            // Splits the hex digits into pairs, each prefixed with a backslash as an escaped LDAP
            // byte. Fewer than 32 digits make the indexing below throw, and an odd count makes
            // Substring throw.
            var res = Enumerable.Range(0, guid.Length)
                .Where(x => x % 2 == 0)
                .Select(x => "\\" + guid.Substring(x, 2))
                .ToArray();

            // Swaps the bytes of the first three GUID fields to match objectGUID's binary layout,
            // so 00112233-4455-6677-8899-aabbccddeeff becomes
            // \33\22\11\00\55\44\77\66\88\99\aa\bb\cc\dd\ee\ff.
            string stringGuid = res[3] + res[2] + res[1] + res[0] + res[5] + res[4] + res[7] + res[6] + res[8] + res[9] + res[10] + res[11] + res[12] +
               res[13] + res[14] + res[15];

            searcher.Filter = "(&(objectCategory=group)(objectGUID=" +stringGuid + "))";
            return searcher.FindOne();
        }

        public static SearchResultCollection GetAllUsers(DirectorySearcher searcher)
        {
            searcher.Filter = "(&(objectCategory=user))";
            return searcher.FindAll();
        }

        public static SearchResultCollection GetUsersFromGroup(DirectorySearcher searcher, string guid)
        {
            // GetGroup sets its own filter on this same searcher, which is replaced after the DN
            // is read. The group must be found for the property lookup to succeed.
            var group = GetGroup(searcher, guid);
            string distinguishedName = group.Properties["distinguishedname"][0].ToString();
            searcher.Filter = "(&(objectCategory=user)(memberOf=" + EscapeLdapFilterValue(distinguishedName) + "))";
            return searcher.FindAll();
        }

        /// <summary>
        /// Turns characters with special meaning in LDAP filter values into backslash-hex pairs, so
        /// a*(b) becomes a\2a\28b\29. Null returns null, which the callers' concatenation treats as
        /// empty.
        /// </summary>
        internal static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;

            var builder = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }
    }
}
