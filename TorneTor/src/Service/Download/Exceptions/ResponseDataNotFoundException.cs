/*
 * Internal serializable exception, with no access modifier, for missing response data; it offers
 * empty, message, and message-plus-inner-exception constructors.
 */
using System;

namespace TorneTor.Service.Download.Exceptions
{
    [Serializable]
    class ResponseDataNotFoundException : Exception
    {
        public ResponseDataNotFoundException()
        {
        }

        public ResponseDataNotFoundException(string message)
            : base(message)
        {
        }

        public ResponseDataNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
