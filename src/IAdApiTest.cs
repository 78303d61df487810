using System;
using System.Runtime.InteropServices;

namespace AdApiCOM
{
    /// <summary>
    /// COM interface of AdApiTest, whose fixed values let a caller check the COM registration.
    /// </summary>
    [ComVisible(true)]
    public interface IAdApiTest
    {
        String getHello();

        long getLong();

        IAdResult getResult();
    }
}
