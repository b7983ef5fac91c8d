/*
 * Pairs a message with a Dokan NtStatus, so a failed file system operation can report that status
 * back. The status survives serialization under the "Status" key: GetObjectData writes it, and the
 * protected constructor reads it back as a 64-bit integer.
 */
using DokanNet;
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace TorneTor.FileSystem.Exceptions
{
    [Serializable()]
    public class FileSystemOperationException : Exception
    {
        public NtStatus Status { get; private set; }

        public FileSystemOperationException(string message, NtStatus status) : base(message)
        {
            Status = status;
        }

        protected FileSystemOperationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            Status = (NtStatus)Enum.ToObject(typeof(NtStatus), info.GetInt64("Status"));
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Status", Status);
        }
    }
}
