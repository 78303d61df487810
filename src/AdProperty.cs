/*
 * Describes one directory attribute to export: the object kind it belongs to, its LDAP name, the
 * converter for its raw value, and whether it holds several values. The static fields form the
 * catalogue that SearchResultCollectionToXML chooses from. An entry gets a property only when
 * isForEntryType matches its class, so the user and group versions of cn or mail are separate
 * objects with the same name.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security;
using ActiveDs;

namespace AdApiCOM
{
    class AdProperty
    {
        AdObject obj;
        string pName;
        AdConverter pConverter;
        /// <summary>
        /// When true, the writer emits one &lt;value&gt; element per stored value through
        /// AdValue.Values; when false, a single element from AdValue.ToString.
        /// </summary>
        bool pIsList = false;

        /// <summary>
        /// Both constructors are protected, so instances come from the static catalogue below or
        /// from a subclass.
        /// </summary>
        protected AdProperty(AdObject o, string propertyName, AdConverter converter)
        {
            obj = o;
            pName = propertyName;
            pConverter = converter;
        }

        protected AdProperty(AdObject o, string propertyName, AdConverter converter, bool isList)
            : this(o, propertyName, converter)
        {
            pIsList = isList;
        }

        public string Name { get { return pName; } }
        public bool ListType { get { return pIsList; } }

        /// <summary>
        /// Case-insensitive, so an entry whose SchemaClassName is "user" matches AD_USER
        /// properties.
        /// </summary>
        public bool isForEntryType(DirectoryEntry de)
        {
            return String.Compare(de.SchemaClassName, obj.ClassName, true)==0;
        }

        /// <summary>
        /// Every catalogue property has a converter, so the ToString fallback applies only to a
        /// property built without one.
        /// </summary>
        public string getStringValue(object o)
        {
            if (pConverter != null)
                return pConverter.convertValue(o);
            return o != null ? o.ToString() : "";
        }

        public static AdProperty AD_USER_CN = new AdProperty(AdObject.AD_USER, "cn", new AdStringConverter());
        public static AdProperty AD_USER_DN = new AdProperty(AdObject.AD_USER, "distinguishedName", new AdStringConverter());
        public static AdProperty AD_USER_GUID = new AdProperty(AdObject.AD_USER, "objectGUID", new ADObjectGuidConverter());
        public static AdProperty AD_USER_OBJECT_CATEGORY = new AdProperty(AdObject.AD_USER, "objectCategory", new AdStringConverter());

        public static AdProperty AD_GROUP_CN = new AdProperty(AdObject.AD_GROUP, "cn", new AdStringConverter());
        public static AdProperty AD_GROUP_DN = new AdProperty(AdObject.AD_GROUP, "distinguishedName", new AdStringConverter());
        public static AdProperty AD_GROUP_GUID = new AdProperty(AdObject.AD_GROUP, "objectGUID", new ADObjectGuidConverter());
        public static AdProperty AD_GROUP_OBJECT_CATEGORY = new AdProperty(AdObject.AD_GROUP, "objectCategory", new AdStringConverter());

        public static AdProperty AD_USER_SN = new AdProperty(AdObject.AD_USER, "sn", new AdStringConverter());
        public static AdProperty AD_USER_NAME = new AdProperty(AdObject.AD_USER, "name", new AdStringConverter());
        public static AdProperty AD_USER_GIVEN_NAME = new AdProperty(AdObject.AD_USER, "givenName", new AdStringConverter());
        public static AdProperty AD_USER_DISP_NAME = new AdProperty(AdObject.AD_USER, "displayName", new AdStringConverter());
        public static AdProperty AD_USER_E_MAIL = new AdProperty(AdObject.AD_USER, "mail", new AdStringConverter());
        /// <summary>
        /// memberOf, member and telephoneNumber are flagged as lists because an entry can hold
        /// several values, for example one DN per group.
        /// </summary>
        public static AdProperty AD_USER_MEMBEROF = new AdProperty(AdObject.AD_USER, "memberOf", new AdStringConverter(), true);
        public static AdProperty AD_USER_SAMACCOUNTNAME = new AdProperty(AdObject.AD_USER, "sAMAccountName", new AdStringConverter());
        public static AdProperty AD_USER_ACCOUNT_CONTROL = new AdProperty(AdObject.AD_USER, "userAccountControl", new ADUACConverter());
        public static AdProperty AD_USER_TELEPHONE_NUMBER = new AdProperty(AdObject.AD_USER, "telephoneNumber", new AdStringConverter(), true);

        public static AdProperty AD_GROUP_DESCRIPTION = new AdProperty(AdObject.AD_GROUP, "description", new AdStringConverter());
        public static AdProperty AD_GROUP_NAME = new AdProperty(AdObject.AD_GROUP, "name", new AdStringConverter());
        public static AdProperty AD_GROUP_MEMBER = new AdProperty(AdObject.AD_GROUP, "member", new AdStringConverter(), true);
        public static AdProperty AD_GROUP_MEMBEROF = new AdProperty(AdObject.AD_GROUP, "memberOf", new AdStringConverter(), true);
        public static AdProperty AD_GROUP_E_MAIL = new AdProperty(AdObject.AD_GROUP, "mail", new AdStringConverter());


    }
}
