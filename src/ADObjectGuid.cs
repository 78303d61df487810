/*
 * Holds a raw byte array and exposes it either unchanged or as a Guid, which is built on each read
 * and needs exactly 16 bytes.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Security;
using ActiveDs;

namespace AdApiCOM
{
    class ADObjectGuid
    {
        byte[] bytes;
        public ADObjectGuid(byte[] bytes) {
            this.bytes = bytes;
        }

        public byte[] Bytes {
            get {return bytes;}
        }

        public Guid Guid {
            get { return new Guid(bytes); }
        }
    }
}
