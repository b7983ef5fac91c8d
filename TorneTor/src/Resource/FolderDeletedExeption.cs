/*
 * Declares a serializable exception type with no members of its own; its constructors pass the
 * message and cause straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace TorneTor.Resource
{
    [Serializable]
    class FolderDeletedExeption : Exception
    {
        public FolderDeletedExeption()
        {
        }

        public FolderDeletedExeption(string message) : base(message)
        {
        }

        public FolderDeletedExeption(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data, which the [Serializable] attribute lets the
        /// base class do.
        /// </summary>
        protected FolderDeletedExeption(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
