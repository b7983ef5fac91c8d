/*
 * Declares an Exception subclass that carries only what the base class holds, a message and an
 * optional inner exception, so the type itself is the whole signal.
 */
using System;
using System.Runtime.Serialization;

namespace TorneTor.Persistence.Db.Update
{
    [Serializable]
    public class UnsupportedDatabaseVersionException : Exception
    {
        public UnsupportedDatabaseVersionException()
        {
        }

        public UnsupportedDatabaseVersionException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the wrapped exception as InnerException, so its message and stack trace remain
        /// available to whoever catches this one.
        /// </summary>
        public UnsupportedDatabaseVersionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected UnsupportedDatabaseVersionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
