/*
 * Carries a DeniedAction alongside the message, so a caller that catches the exception can tell
 * which forbidden operation was attempted. The value survives runtime serialization: GetObjectData
 * stores it under the "DeniedAction" key, and the protected constructor reads it back.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using TorneTor.VirtualFileSystem.FileSystem;

namespace TorneTor.FileSystem.Exceptions
{
    [Serializable()]
    public class DeniedActionOperationException : Exception
    {
        public DeniedAction DeniedAction { get; private set; }

        public DeniedActionOperationException(string message, DeniedAction deniedAction) : base(message)
        {
            this.DeniedAction = deniedAction;
        }

        protected DeniedActionOperationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // The key read here must match the one written in GetObjectData, or deserialization
            // fails.
            this.DeniedAction = (DeniedAction)Enum.ToObject(typeof(DeniedAction), info.GetInt32("DeniedAction"));
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("DeniedAction", DeniedAction);
        }
    }
}
