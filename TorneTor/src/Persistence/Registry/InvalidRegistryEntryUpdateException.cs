/*
 * Exception for a rejected registry entry update, whose message appends the entry's ToString after
 * a colon.
 */
using System;

namespace TorneTor.Persistence.Registry
{
    [Serializable()]
    public class InvalidRegistryEntryUpdateException : Exception
    {
        public InvalidRegistryEntryUpdateException(string message, RegistryEntry entry) : base(message + ": " + entry.ToString())
        {
        }
    }
}
