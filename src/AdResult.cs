/*
 * Immutable pair of an integer result code and a message returned to COM callers; isAuthenticated
 * uses 1 for success and negative codes for failures.
 */
using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace AdApiCOM
{
    [ComVisible(true)]
    public class AdResult : IAdResult
    {
        int resultCode;
        String exMessage;
        public AdResult(int rc, string emsg)
        {
            resultCode = rc;
            exMessage = emsg;
        }

        public int getResultCode()
        {
            return resultCode;
        }

        public String getExtendedMessage()
        {
            return exMessage;
        }
    }
}
