/*
 * Reads one AdProperty's value from one DirectoryEntry and converts it through the property's
 * converter, either to one string or to a list of strings.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security;
using System.Collections;
using System.Collections.Generic;
using ActiveDs;

namespace AdApiCOM
{
    class AdValue
    {
        AdProperty property;
        DirectoryEntry de;

        public AdValue(AdProperty prop, DirectoryEntry de) {
            property = prop;
            this.de = de;
        }

        public AdProperty Property{
            get {return property;}
        }

        public object Value
        {
            // PropertyValueCollection.Value is null for an empty attribute, the object itself for
            // one value, and an object array for several.
            get { return de.Properties[property.Name] != null ? de.Properties[property.Name].Value : ""; }
        }

        public ICollection<string> Values
        {
            get {
                // A multi-valued attribute is converted element by element. A single or missing
                // value yields a one-element list, so an empty attribute gives [""]. A byte array
                // also counts as an ICollection here.
                if (Value is ICollection)
                {
                    List<string> stringValues = new List<string>(((ICollection)Value).Count);
                    foreach (Object val in ((ICollection)Value)) {
                        stringValues.Add(property.getStringValue(val));
                    }
                    return stringValues;
                }
                else 
                {
                    List<string> stringValues = new List<string>(1);
                    stringValues.Add(property.getStringValue(Value));
                    return stringValues;
                }
            }
        }

        public override string ToString()
        {
            return property.getStringValue(Value);
        }
    }
}
