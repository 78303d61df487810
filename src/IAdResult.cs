using System;
using System.Runtime.InteropServices;

namespace AdApiCOM
{
    /// <summary>
    /// COM interface of AdResult: a result code and its message.
    /// </summary>
    [ComVisible(true)]
    public interface IAdResult
    {
        int getResultCode();

        String getExtendedMessage();
    }
}
