/*
 * Declares a second Exception subclass of the same shape, so callers can catch this case by type
 * apart from the other exceptions in this namespace.
 */
using System;
using System.Runtime.Serialization;

namespace TorneTor.Persistence.Db.Update
{
    [Serializable]
    public class OutOfOrderUpdateException : Exception
    {
        public OutOfOrderUpdateException()
        {
        }

        public OutOfOrderUpdateException(string message) : base(message)
        {
        }

        public OutOfOrderUpdateException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Works with the [Serializable] attribute so the base class can rebuild its stored state
        /// when the exception is deserialized.
        /// </summary>
        protected OutOfOrderUpdateException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
