/*
 * Wraps a DirectorySearcher, passes its settings straight through, and returns bound
 * DirectoryEntry objects instead of search results. With ResolveReferences on, FindAll also
 * returns groups that users in the result belong to, directly or through nesting, when the search
 * itself did not return them. It gathers the users' memberOf DNs, drops groups already found,
 * walks upward with loadRef, and fetches each resulting group through the AdApi instance's
 * findResults.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security;
using System.Text;
using System.Collections.Generic;
using ActiveDs;

namespace AdApiCOM
{
    class RefDirectorySearcher : IDisposable
    {
        DirectorySearcher ds;
        AdApi adapi;

        public RefDirectorySearcher(AdApi api)
        {
            ds = new DirectorySearcher();
            adapi = api;
        }

        public int PageSize
        {
            get { return ds.PageSize; }
            set { ds.PageSize = value; }
        }

        public int SizeLimit
        {
            get { return ds.SizeLimit; }
            set { ds.SizeLimit = value; }
        }

        public DirectoryEntry SearchRoot
        {
            get { return ds.SearchRoot; }
            set { ds.SearchRoot = value; }
        }

        public string Filter
        {
            get { return ds.Filter; }
            set { ds.Filter = value; }
        }

        public bool PropertyNamesOnly
        {
            get { return ds.PropertyNamesOnly; }
            set { ds.PropertyNamesOnly = value; }
        }

        public ReferralChasingOption ReferralChasing
        {
            get { return ds.ReferralChasing; }
            set { ds.ReferralChasing = value; }
        }

        public SortOption Sort
        {
            get { return ds.Sort; }
            set { ds.Sort = value; }
        }

        public SearchScope SearchScope
        {
            get { return ds.SearchScope; }
            set { ds.SearchScope = value; }
        }

        /// <summary>
        /// if this is set true findAll will resolve all references, that is, all nested
        /// group memebers, even if the group is not member of the searchRoot
        /// </summary>
        private bool resolveReferences = false;
        public bool ResolveReferences
        {
            get { return resolveReferences; }
            set { resolveReferences = value; }
        }

        /// <summary>
        /// Returns entries in search order, followed by any resolved groups; the caller owns the
        /// returned entries.
        /// </summary>
        public ICollection<DirectoryEntry> FindAll()
        {
            SearchResultCollection srx = ds.FindAll();
            LinkedList<DirectoryEntry> list = new LinkedList<DirectoryEntry>();
            LinkedList<String> preCheckRefList = new LinkedList<String>();
            try
            {
                DirectoryEntry de = null;
                foreach (SearchResult sr in srx)
                {
                    de = sr.GetDirectoryEntry();
                    list.AddLast(de);
                    // The last objectClass value is the most specific class (top, person,
                    // organizationalPerson, user ends in "user"), so only users contribute
                    // memberOf DNs; the Contains check keeps each DN once.
                    if (ResolveReferences && de.Properties["objectClass"][de.Properties["objectClass"].Count - 1].ToString().ToLower() == "user")
                    {
                        foreach (Object o in de.Properties["memberOf"])
                        {
                            if (!preCheckRefList.Contains(o.ToString()))
                            {
                                preCheckRefList.AddLast(o.ToString());
                            }
                        }
                    }
                }
                if (ResolveReferences)
                {
                    // A second pass removes groups already in the result so that they are not
                    // walked or added again; each DN was stored once, so one Remove clears it.
                    foreach (SearchResult sr in srx)
                    {
                        de = sr.GetDirectoryEntry();
                        if (de.Properties["objectClass"][de.Properties["objectClass"].Count - 1].ToString().ToLower() == "group")
                        {
                            preCheckRefList.Remove(de.Properties["distinguishedName"][0].ToString());
                        }
                    }

                    LinkedList<string> resolvedRefList = new LinkedList<string>();

                    // A failure during the walk ends it silently, and the groups found before the
                    // failure are still added below.
                    try
                    {
                        foreach (string dn in preCheckRefList)
                            loadRef(resolvedRefList, dn, 0);
                        srx.Dispose();
                    }
                    catch (Exception)
                    {
                    }

                    // Each resolved DN is looked up again and added only when exactly one group
                    // matches.
                    foreach (string dn in resolvedRefList)
                    {
                        try
                        {
                            srx = adapi.findResults("(&(distinguishedName=" + escapeFilterValue(dn) + ")(objectCategory=group))");
                            if (srx.Count == 1)
                                list.AddLast(srx[0].GetDirectoryEntry());
                        }
                        finally
                        {
                            srx.Dispose();
                        }

                    }
                }
            }
            finally
            {
                srx.Dispose();
            }
            return list;
        }

        /// <summary>
        /// Records the group, once, and follows each of its memberOf values upward. A group already
        /// recorded is not followed again, which ends membership cycles; recursion also stops after
        /// 100 levels.
        /// </summary>
        private void loadRef(LinkedList<string> list, string dn, int level)
        {
            if (level > 100)
                return;
            SearchResultCollection srx = null;
            try
            {
                srx = adapi.findResults("(&(distinguishedName=" + escapeFilterValue(dn) + ")(objectCategory=group))");
                // A DN that matches no group, or more than one entry, is not followed.
                if (srx.Count == 1)
                {
                    DirectoryEntry de = srx[0].GetDirectoryEntry();
                    // The visited check and the recorded value both use the distinguishedName read
                    // back from the entry, not the dn argument.
                    if (list.Contains(de.Properties["distinguishedName"][0].ToString()))
                        return;
                    list.AddLast(de.Properties["distinguishedName"][0].ToString());
                    foreach (Object o in de.Properties["memberOf"])
                    {
                        loadRef(list, o.ToString(), level + 1);
                    }
                }
            }
            finally
            {
                if (srx != null)
                    srx.Dispose();
            }
        }

        /// <summary>
        /// Escapes the characters that are special in an LDAP filter value as a backslash plus two
        /// hex digits, so a DN is matched literally. For example, "CN=Sales\, East" becomes
        /// "CN=Sales\5c, East" and "a(b)*" becomes "a\28b\29\2a". null is returned unchanged.
        /// </summary>
        private static string escapeFilterValue(string value)
        {
            if (value == null)
                return value;
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Disposes only the inner searcher; the SearchRoot entry belongs to whoever set it, as in
        /// getChildItems.
        /// </summary>
        public void Dispose()
        {
            ds.Dispose();
        }
    }
}
