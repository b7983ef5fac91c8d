using System;

namespace TorneTor.Service
{
    /// <summary>
    /// A service cannot start because something it needs is not in place, such as an empty mount
    /// point.
    /// </summary>
    public class ServicePrerequisiteException : Exception
    {
        public ServicePrerequisiteException(string message) : base(message)
        {
        }
    }
}
