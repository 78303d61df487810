/*
 * Returns fixed values over COM: a greeting string, the long 111, and an AdResult with code 100
 * and message "resultMessage".
 */
using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace AdApiCOM
{
    [ComVisible(true)]
    public class AdApiTest : IAdApiTest
    {
        public AdApiTest()
        {

        }

        public String getHello()
        {
            return "Hello Calrofen....!";
        }

        public long getLong()
        {
            return 111L;
        }

        public IAdResult getResult()
        {
            return new AdResult(100, "resultMessage");
        }
    }
}
