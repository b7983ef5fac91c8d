/*
 * A distinct exception type with no state of its own; each constructor passes message and inner
 * exception straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace TorneTor.Persistence.Db
{
    [Serializable]
    public class InvalidDbVersionException : Exception
    {
        public InvalidDbVersionException()
        {
        }

        public InvalidDbVersionException(string message) : base(message)
        {
        }

        public InvalidDbVersionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The serialization constructor lets the exception be restored by formatter-based
        /// deserialization.
        /// </summary>
        protected InvalidDbVersionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
