/*
 * Fixed pair of object kinds, User and Group, each holding the schema class name that AdProperty
 * compares case-insensitively with an entry's SchemaClassName.
 */
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security;
using ActiveDs;

namespace AdApiCOM
{
    class AdObject
    {
        public static AdObject AD_USER = new AdObject("User");
        public static AdObject AD_GROUP = new AdObject("Group");

        string pClassName;
        private AdObject(string className) {
            pClassName = className;
        }

        public string ClassName { get { return pClassName; } }
    }
}
