/*
 * Converters turn one raw directory attribute value into the text written to XML, and each
 * AdProperty holds one. The string and account-control converters use ToString and give "" for
 * null.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Security;
using ActiveDs;

namespace AdApiCOM
{
    abstract class AdConverter
    {
        public abstract string convertValue(object o);
    }

    class AdStringConverter : AdConverter
    {
        public override string convertValue(object o)
        {
            return o != null ? o.ToString() : "";
        }
    }

    //byte
    class ADObjectGuidConverter : AdConverter
    {

        public override string convertValue(object o)
        {
            // Only a 16-byte array is shown as a Guid. Any other length, or a failed Guid
            // conversion, gives the type name and size, such as "System.Byte[], size: 4".
            // Non-array values give "".
            if (o.GetType() == typeof(byte[]))
            {
                byte[] val = (byte[])o;
                if (val.Length == 16)
                {
                    ADObjectGuid g = new ADObjectGuid(val);
                    try
                    {
                        return g.Guid.ToString();
                    }
                    catch { }
                }
                return o.ToString() + ", size: " + val.Length;
            }
            return "";
        }
    }

    class ADDatetimeConverter : AdConverter
    {

        public override string convertValue(object o)
        {
            // A large integer is read as a file time and printed as local date text; a value
            // DateTime.FromFileTime rejects, such as a negative one, falls back to the object's
            // ToString.
            if (o is IADsLargeInteger)
            {
                AdDateTime dt = new AdDateTime((IADsLargeInteger)o);
                try
                {
                    return dt.Value != null ? dt.DateValue.ToString() : "";
                }
                catch (ArgumentOutOfRangeException)
                {
                    return o.ToString();
                }
            }
            return "";
        }
    }

    class ADUACConverter : AdConverter
    {

        public override string convertValue(object o)
        {
            return o != null ? o.ToString() : "";
        }
    }
}
