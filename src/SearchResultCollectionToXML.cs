/*
 * Renders directory entries as an XML string: a searchResponse root with one searchResultEntry per
 * entry. Each entry carries objectType, objectGUID and dn attributes, plus an attr child for each
 * catalogue property that fits its class. Entries come either from search result collections,
 * bound one at a time, or from an already bound list. Each constructor fills one source, and Xml
 * reads whichever is set.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Security;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using ActiveDs;

namespace AdApiCOM
{
    public class SearchResultCollectionToXML : IDisposable
    {
        SearchResultCollection[] srcs;
        ICollection<DirectoryEntry> des;

        public SearchResultCollectionToXML(SearchResultCollection[] srcs)
        {
            this.srcs = srcs;
        }

        public SearchResultCollectionToXML(ICollection<DirectoryEntry> des)
        {
            this.des = des;
        }



        /// <summary>
        /// Builds the document afresh on every read; an exception from any entry aborts the whole
        /// string.
        /// </summary>
        public string Xml
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                using (XmlTextWriter xtw = new XmlTextWriter(new StringWriter(sb)))
                {
                    xtw.WriteStartElement("searchResponse");
                    if (srcs != null)
                    {
                        foreach (SearchResultCollection src in srcs)
                        {
                            foreach (SearchResult sr in src)
                            {
                                // Entries bound here are disposed right after writing; entries
                                // passed in as a list are left to the caller.
                                using (DirectoryEntry de = sr.GetDirectoryEntry())
                                {
                                    appendDE(xtw, de);
                                }
                            }
                        }
                    }
                    if (des != null)
                    {
                        foreach (DirectoryEntry de in des)
                        {
                            appendDE(xtw, de);
                        }
                    }
                    xtw.WriteEndElement();
                }
                return sb.ToString();
            }
        }

        private void appendDE(XmlTextWriter xtw, DirectoryEntry de)
        {
            xtw.WriteStartElement("searchResultEntry");
            appendTypeAttribute(xtw, de);
            appendGUIDAttribute(xtw, de);
            appendDNAttribute(xtw, de);
            appendAllValueTags(xtw, de);
            xtw.WriteEndElement();
        }

        private void appendGUIDAttribute(XmlTextWriter xtw, DirectoryEntry de)
        {
            // The stored value must be exactly 16 bytes for new Guid; a zero-filled array is used
            // only when no property collection is returned.
            byte[] guidBytes = de.Properties["objectGUID"] != null ? (byte[])de.Properties["objectGUID"].Value : new byte[16];
            xtw.WriteAttributeString("objectGUID", new Guid(guidBytes).ToString());
        }

        private void appendDNAttribute(XmlTextWriter xtw, DirectoryEntry de)
        {
            // Expects every entry to have a distinguishedName value.
            xtw.WriteAttributeString("dn", de.Properties["distinguishedName"].Value.ToString());
        }

        /// <summary>
        /// Case-insensitive match on SchemaClassName; any class other than user or group is written
        /// as "unknown".
        /// </summary>
        private void appendTypeAttribute(XmlTextWriter xtw, DirectoryEntry de)
        {
            string type = "unknown";
            if (string.Compare(de.SchemaClassName, "User", true)==0)
            {
                type = "user";
            }
            else
                if (string.Compare(de.SchemaClassName, "Group", true) == 0)
                {
                    type = "group";
                }
            xtw.WriteAttributeString("objectType", type);
        }

        /// <summary>
        /// Writes &lt;attr name="..."&gt;. A list property gets one &lt;value&gt; per value, so two
        /// memberOf DNs give two elements; any other property gets a single &lt;value&gt;. An empty
        /// list property still gets one empty &lt;value&gt;.
        /// </summary>
        private void appendValueTag(XmlTextWriter xtw, AdValue value)
        {
            xtw.WriteStartElement("attr");
            xtw.WriteAttributeString("name", value.Property.Name);
            if (value.Property.ListType)
            {
                foreach (String val in value.Values) {
                    xtw.WriteStartElement("value");
                    xtw.WriteString(val);
                    xtw.WriteEndElement();
                }

            }
            else 
            {
                xtw.WriteStartElement("value");
                xtw.WriteString(value.ToString());
                xtw.WriteEndElement();
            }
            xtw.WriteEndElement();
        }

        private void appendAllValueTags(XmlTextWriter xtw, DirectoryEntry de)
        {
            // Array order fixes output order. A user gets cn, distinguishedName, mail, memberOf,
            // displayName, sAMAccountName, userAccountControl and telephoneNumber; a group gets
            // cn, description, memberOf, member and mail.
            AdProperty[] adProperties = new AdProperty[]{
                AdProperty.AD_USER_CN,
                AdProperty.AD_USER_DN,
                AdProperty.AD_USER_E_MAIL,
                AdProperty.AD_USER_MEMBEROF,
                AdProperty.AD_USER_DISP_NAME,
                AdProperty.AD_USER_SAMACCOUNTNAME,
                AdProperty.AD_USER_ACCOUNT_CONTROL,
                AdProperty.AD_GROUP_CN,
                AdProperty.AD_GROUP_DESCRIPTION,
                AdProperty.AD_GROUP_MEMBEROF,
                AdProperty.AD_GROUP_MEMBER,
                AdProperty.AD_GROUP_E_MAIL,
                AdProperty.AD_USER_TELEPHONE_NUMBER
            };

            foreach (AdProperty prop in adProperties)
            {
                if(prop.isForEntryType(de))
                    appendValueTag(xtw, new AdValue(prop, de));
            }
        }

        /// <summary>
        /// Disposes the result collections passed to the first constructor; a list of entries
        /// passed to the second is not disposed.
        /// </summary>
        public void Dispose()
        {
            if (srcs != null)
            {
                foreach(SearchResultCollection src in srcs)
                {
                    if (src != null)
                        src.Dispose();
                }
            }
        }
    }
}
