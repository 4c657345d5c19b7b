/*
 * GeneralException keeps its own copy of the message and returns it from Message. It also carries
 * the message through serialization under the key "_errorMessage", so a deserialized exception
 * reports the same text.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace QuaneTia.CommonUtils.Exceptions
{
    [Serializable]
    public abstract class GeneralException : Exception, IGeneralException
    {
        private const string _SERIALIZATION_MESSAGE = "_errorMessage";
        private readonly string _message;

        protected GeneralException(string message) : base(message)
        {
            this._message = message;
        }

        protected GeneralException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the entry that GetObjectData writes; if serialized data lacks that entry,
            // GetString throws.
            this._message = info.GetString(_SERIALIZATION_MESSAGE);
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(_SERIALIZATION_MESSAGE, this._message);
        }

        public override string Message
        {
            get { return this._message; }
        }
    }
}
