using System;
using System.Runtime.InteropServices;

namespace AdApiCOM
{
    /// <summary>
    /// COM interface of AdApi: directory searches returned as XML, and the Windows logon check.
    /// </summary>
    [ComVisible(true)]
    public interface IAdApi
    {
        void setResolveReferences(Boolean value);

        Boolean getResolveReferences();

        string findResultsXml(String queryString);

        string getChildItemsAuthenticatedXml(String dn, String username, String password);

        string getChildItemsXml(String dn);

        IAdResult isAuthenticated(String userName, String password, String domain);
    }
}
