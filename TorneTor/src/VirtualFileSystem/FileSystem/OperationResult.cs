/*
 * Names the NTSTATUS values that the file system callbacks return. The top bits give severity: 0xC
 * means error, 0x8 warning and 0x0 success. BufferOverflow and NotReady are therefore warnings,
 * not errors.
 */
namespace TorneTor.VirtualFileSystem.FileSystem
{
    using DokanNet;
    using DokanNet.Logging;

    public static class OperationResult
    {
        public const NtStatus AccessDenied = unchecked((NtStatus)0xC0000022L);//STATUS_ACCESS_DENIED
        public const NtStatus AlreadyExists = unchecked((NtStatus)0xC0000035L);//STATUS_OBJECT_NAME_COLLISION
        public const NtStatus BufferOverflow = unchecked((NtStatus)0x80000005L);//STATUS_BUFFER_OVERFLOW
        public const NtStatus BufferTooSmall = unchecked((NtStatus)0xC0000023L);//STATUS_BUFFER_TOO_SMALL

        /// <summary>
        /// DELETE: Cannot delete a non-empty directory.
        /// </summary>
        public const NtStatus DirectoryNotEmpty = unchecked((NtStatus)0xC0000101L);//STATUS_DIRECTORY_NOT_EMPTY
        public const NtStatus DiskFull = unchecked((NtStatus)0xC000007FL);//STATUS_DISK_FULL
        public const NtStatus Error = unchecked((NtStatus)0xC0000000L);
        /// <summary>
        /// FileExists and AlreadyExists share 0xC0000035, so a comparison against one also matches
        /// the other.
        /// </summary>
        public const NtStatus FileExists = unchecked((NtStatus)0xC0000035L);//STATUS_OBJECT_NAME_COLLISION
        /// <summary>
        /// FileNotFound is the object-name code, and PathNotFound is the separate code for a
        /// missing path.
        /// </summary>
        public const NtStatus FileNotFound = unchecked((NtStatus)0xC0000034L); //STATUS_OBJECT_NAME_NOT_FOUND
        public const NtStatus InternalError = unchecked((NtStatus)0xC00000E5L);//STATUS_INTERNAL_ERROR
        public const NtStatus InvalidHandle = unchecked((NtStatus)0xC0000008L);//STATUS_INVALID_HANDLE
        public const NtStatus InvalidName = unchecked((NtStatus)0xC0000033L);//STATUS_OBJECT_NAME_INVALID
        public const NtStatus InvalidParameter = unchecked((NtStatus)0xC000000DL);//STATUS_INVALID_PARAMETER
        public const NtStatus NotImplemented = unchecked((NtStatus)0xC0000002L);//STATUS_NOT_IMPLEMENTED
        /// <summary>
        /// NotReady carries the device-busy code with warning severity. AddStreamToContext returns
        /// it for a missing element that is not Offline.
        /// </summary>
        public const NtStatus NotReady = unchecked((NtStatus)0x80000011L);//STATUS_DEVICE_BUSY
        public const NtStatus PathNotFound = unchecked((NtStatus)0xC000003AL);//STATUS_OBJECT_PATH_NOT_FOUND
        public const NtStatus PrivilegeNotHeld = unchecked((NtStatus)0xC0000061L);//STATUS_PRIVILEGE_NOT_HELD
        public const NtStatus NotADirectory = unchecked((NtStatus)0xC0000103L);   //STATUS_NOT_A_DIRECTORY
        /// <summary>
        /// AddStreamToContext returns this once every open attempt has hit a sharing violation.
        /// </summary>
        public const NtStatus SharingViolation = unchecked((NtStatus)0xC0000043L);	//STATUS_SHARING_VIOLATION
        /// <summary>
        /// Success is 0, the same as default(NtStatus).
        /// </summary>
        public const NtStatus Success = unchecked((NtStatus)0x00000000L);//STATUS_SUCCESS
        public const NtStatus Unsuccessful = unchecked((NtStatus)0xC0000001L);//STATUS_UNSUCCESSFUL
    }
}
