/*
 * Exception carrying a message, built on GeneralException, and marked serializable with its
 * deserialization constructor.
 */
using System;
using System.Runtime.Serialization;
using QuaneTia.CommonUtils.Exceptions;

namespace QuaneTia.CommonUtils.Ad {
    [Serializable]
    public class LdapSyncException : GeneralException {
        public LdapSyncException(string message) : base(message) { }

        /// <summary>
        /// The serialization runtime calls this to rebuild the exception, and the base class
        /// restores state from info.
        /// </summary>
        protected LdapSyncException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
