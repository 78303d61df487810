/*
 * Exposes a COM-visible entry point for directory queries and credential checks. getChildItemsXml
 * and getChildItemsAuthenticatedXml search below a distinguished name for users and groups through
 * RefDirectorySearcher. SearchResultCollectionToXML turns the returned entries into XML, and any
 * failure becomes an XML error document instead of an exception. findResults runs a filter from
 * the default root, and RefDirectorySearcher also calls it back to look up groups by DN.
 * isAuthenticated tries a Windows logon and reports the outcome as an AdResult.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Security;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;

namespace AdApiCOM
{
    [ComVisible(true)]
    public class AdApi : IAdApi
    {
        /// <summary>
        /// Used only by isAuthenticated; SetLastError lets the failure code be read afterwards with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(String lpszUsername,
                    String lpszDomain, String lpszPassword, int dwLogonType,
                    int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public extern static bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Copied into each RefDirectorySearcher when getChildItems builds it, so a change affects
        /// later searches only; volatile makes a write from one caller's thread visible to reads on
        /// another.
        /// </summary>
        private volatile bool resolveReferences = false;
        public void setResolveReferences(Boolean value) {
            resolveReferences = value;
        }

        public Boolean getResolveReferences()
        {
            return resolveReferences;
        }

        public AdApi() {
            Log(null, "AdApi", "xxxx");
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Each handler below only logs its event, and the resolve handlers return null, so
            // this class never supplies an assembly, type or resource and normal resolution
            // applies.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(currentDomain_UnhandledException);
            currentDomain.TypeResolve += new ResolveEventHandler(currentDomain_TypeResolve);
            currentDomain.ResourceResolve += new ResolveEventHandler(currentDomain_ResourceResolve);
            currentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(currentDomain_ReflectionOnlyAssemblyResolve);
            currentDomain.ProcessExit += new EventHandler(currentDomain_ProcessExit);
            currentDomain.AssemblyLoad += new AssemblyLoadEventHandler(currentDomain_AssemblyLoad);
            currentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);
            currentDomain.DomainUnload += new EventHandler(currentDomain_DomainUnload); 
        }

        static void currentDomain_DomainUnload(object sender, EventArgs e) {
            AdApi.Log(sender, "DomainUnload", e.ToString());
        }

        static Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            AdApi.Log(sender, "AssemblyResolve", args.Name);
            return null;
        }

        static void currentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            AdApi.Log(sender, "AssemblyLoad", args.LoadedAssembly.FullName);
        }

        static void currentDomain_ProcessExit(object sender, EventArgs e)
        {
            AdApi.Log(sender, "ProcessExit", e.ToString());
        }

        static Assembly currentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            AdApi.Log(sender, "ReflectionOnlyAssemblyResolve", args.Name);
            return null;
        }

        static Assembly currentDomain_ResourceResolve(object sender, ResolveEventArgs args)
        {
            AdApi.Log(sender, "ResourceResolve", args.Name);
            return null;
        }

        static void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            AdApi.Log(sender, "UnhandledExceptionEventArgs", e.ToString());
        }

        static Assembly currentDomain_TypeResolve(object sender, ResolveEventArgs args)
        {
            AdApi.Log(sender, "TypeResolve", args.Name);
            return null;
        }

        /// <summary>
        /// Appends one record per call: a dashed separator, the local time, the event name, then
        /// the message. The file is opened and closed on every call, and a failure to open it
        /// propagates to the caller, including the constructor.
        /// </summary>
        public static void Log(object sender, string eventName, string message)
        {
            using (StreamWriter sw = new StreamWriter(@"C:\AdApiException.txt", true))
            {
                sw.Write("--------------------------------------------------------\r\n");
                sw.Write(DateTime.Now);
                sw.Write(": ");
                sw.Write(eventName);
                sw.Write('\n');
                sw.Write(message);
                sw.Write("\r\n");
                sw.Close();
            }
        }

        /// <summary>
        /// Runs a subtree search from the default root, chasing all referrals and sorting by name.
        /// With PropertyNamesOnly the results carry no values, so callers bind each result with
        /// GetDirectoryEntry to read attributes. The searcher and root are disposed here; disposing
        /// the returned collection is the caller's job.
        /// </summary>
        internal SearchResultCollection findResults(String queryString)
        {
            DirectorySearcher search = new DirectorySearcher();
            search.SearchRoot = new DirectoryEntry(null);
            search.Filter = queryString;
            search.PropertyNamesOnly = true;
            search.ReferralChasing = ReferralChasingOption.All;
            search.Sort = new SortOption("name", SortDirection.Ascending);
            using (search.SearchRoot)
            using (search)
            {
                return search.FindAll();
            }
        }

        /// <summary>
        /// Wraps the single result collection in a one-element array for the XML writer, then
        /// disposes the collection once the string is built.
        /// </summary>
        public string findResultsXml(String queryString)
        {
            String xml = "";
            SearchResultCollection results = findResults(queryString);
            SearchResultCollectionToXML c2x = new SearchResultCollectionToXML(new SearchResultCollection[1]{results});
            xml = c2x.Xml;
            results.Dispose();
            return xml;
        }

        private ICollection<DirectoryEntry> getChildItems(string dn, String username, String password)
        {
            DirectoryEntry directoryEntry = null;
            if ( username == null || password == null) {
                directoryEntry = dn == null ? new DirectoryEntry("") : new DirectoryEntry("LDAP://" + dn);
            } else {
                directoryEntry = dn == null? new DirectoryEntry("", username, password) : new DirectoryEntry("LDAP://" + dn, username, password);
            }

            RefDirectorySearcher search = new RefDirectorySearcher(this);
            search.ReferralChasing = ReferralChasingOption.All;
            search.SearchRoot = directoryEntry;
            search.Filter = "(|(objectCategory=user)(objectCategory=group))";
            search.Sort = new SortOption("name", SortDirection.Ascending);
            search.ResolveReferences = getResolveReferences();
            // Paging at 500 per page lets the search return more entries than a single server
            // response allows.
            search.PageSize = 500;
            using (directoryEntry)
            using (search)
            {
                return search.FindAll();
            }
        }

        /// <summary>
        /// Does not throw for search failures: a COMException becomes an error document with its
        /// hex code, and any other exception one without a code. The COMException handler must come
        /// first because it is the more specific type.
        /// </summary>
        public string getChildItemsAuthenticatedXml(String dn, String username, String password)
        {
            string xml = "";
            try
            {
                SearchResultCollectionToXML c2x = new SearchResultCollectionToXML(this.getChildItems(dn, username, password));
                xml = c2x.Xml;
                c2x.Dispose();
            }
            catch (COMException cEx)
            {
                xml = this.createCOMErrorResponseXml(cEx, dn);
            }
            catch (Exception e)
            {
                xml = this.createErrorResponseXml(e, dn);
            }
            return xml;
        }

        /// <summary>
        /// Builds a one-element error document, such as &lt;searchResponse&gt;&lt;searchError
        /// searchErrorMessage="..." searchPath="..." /&gt;&lt;/searchResponse&gt;, as a string.
        /// </summary>
        private string createErrorResponseXml(Exception e, String dn)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlTextWriter xtw = new XmlTextWriter(new StringWriter(sb)))
            {
                xtw.WriteStartElement("searchResponse");
                    xtw.WriteStartElement("searchError");
                    xtw.WriteStartAttribute("searchErrorMessage");
                    xtw.WriteValue(e.Message);
                    xtw.WriteEndAttribute();
                    xtw.WriteStartAttribute("searchPath");
                    xtw.WriteValue(dn);
                    xtw.WriteEndAttribute();
                    xtw.WriteEndElement();
                xtw.WriteEndElement();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same shape as createErrorResponseXml, with a searchErrorCode attribute written first.
        /// </summary>
        private string createCOMErrorResponseXml(COMException e, String dn)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlTextWriter xtw = new XmlTextWriter(new StringWriter(sb)))
            {
                xtw.WriteStartElement("searchResponse");
                xtw.WriteStartElement("searchError");
                xtw.WriteStartAttribute("searchErrorCode");
                // Lower-case hex of the raw int; a negative code prints as its 32-bit two's
                // complement, so -1 becomes 0xffffffff.
                xtw.WriteValue(string.Format("0x{0:x}", e.ErrorCode));
                xtw.WriteEndAttribute();
                xtw.WriteStartAttribute("searchErrorMessage");
                xtw.WriteValue(e.Message);
                xtw.WriteEndAttribute();
                xtw.WriteStartAttribute("searchPath");
                xtw.WriteValue(dn);
                xtw.WriteEndAttribute();
                xtw.WriteEndElement();
                xtw.WriteEndElement();
            }
            return sb.ToString();
        }

        public string getChildItemsXml(String dn)
        {
            return getChildItemsAuthenticatedXml(dn, null, null);
        }

        /// <summary>
        /// Returns 1 when Windows accepts the user name, domain and password for an interactive
        /// logon, and a negative code otherwise. Three native error codes map to -1, -4 and -3, any
        /// other Win32 error maps to -5 with the code appended, and a non-Win32 exception maps to
        /// -9. The token serves only the check.
        /// </summary>
        public IAdResult isAuthenticated(String userName, String password, String domain)
        {

            IntPtr tokenHandle = IntPtr.Zero;
            const int LOGON32_PROVIDER_DEFAULT = 0;
            const int LOGON32_LOGON_INTERACTIVE = 2;
            try
            {

                bool returnValue = LogonUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out tokenHandle);
                if (!returnValue)
                {
                    // Wraps the last Win32 error so that its NativeErrorCode drives the switch
                    // below.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                return new AdResult(1, "Authentication successfull");
            }
            catch (Win32Exception ex)
            {
                AdResult res = null;
                switch (ex.NativeErrorCode)
                {
                    case 1326 :
                        res = new AdResult(-1, ex.Message);
                        break;
                    case 1909 :
                        res = new AdResult(-4, ex.Message);
                        break;
                    case 1331 :
                        res = new AdResult(-3, ex.Message);
                        break;
                    default :
                        res = new AdResult(-5, ex.Message + " (" + ex.NativeErrorCode + ")");
                        break;
                }
                return res;
            }
            catch (Exception ex)
            {
                return new AdResult(-9, "General error, message:" + ex.Message);
            }
            finally
            {
                // Runs on every return path, so a token obtained here is closed before the method
                // returns.
                if (tokenHandle != IntPtr.Zero)
                    CloseHandle(tokenHandle);
            }


        }

    }
}
