using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security;
using ActiveDs;

namespace AdApiCOM
{
    /// <summary>
    /// Wraps a directory large-integer value and reads it as a DateTime.
    /// </summary>
    class AdDateTime
    {
        IADsLargeInteger thisval;
        public AdDateTime(IADsLargeInteger val) {
            thisval = val;
        }

        public IADsLargeInteger Value {
            get { return thisval; }
        }

        public DateTime DateValue {
            get
            {
                // The uint cast stops a negative LowPart from sign-extending over the high word.
                // For example, HighPart 1 and LowPart 0xFFFFFFFF give 0x1FFFFFFFF. The result is a
                // file time (100-nanosecond intervals since 1601), shown as local time.
                long ldap = (uint)thisval.LowPart | (long)thisval.HighPart << 32;
                return DateTime.FromFileTime(ldap);
            }
        }
    }
}
