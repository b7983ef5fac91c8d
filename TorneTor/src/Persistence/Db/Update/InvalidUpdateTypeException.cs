/*
 * Declares a plain Exception subclass with no fields or behaviour of its own; each constructor
 * only forwards its arguments to the matching base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace TorneTor.Persistence.Db.Update
{
    [Serializable]
    public class InvalidUpdateTypeException : Exception
    {
        public InvalidUpdateTypeException()
        {
        }

        public InvalidUpdateTypeException(string message) : base(message)
        {
        }

        public InvalidUpdateTypeException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor, which lets the base class restore the message and inner
        /// exception from SerializationInfo.
        /// </summary>
        protected InvalidUpdateTypeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
