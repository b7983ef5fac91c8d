using System;
using TorneTor.Model.Registry;
using TorneTor.Rest.Clients.OAuth;

namespace TorneTor.Rest.Exceptions
{
    /// <summary>
    /// Base of every error the REST clients raise. The subclasses name the HTTP status they stand
    /// for (see AuthenticatedRestClient.ThrowOnError).
    /// </summary>
    public class RestClientException : Exception
    {
        public RestClientException(string message) : base(message)
        {
        }

        public RestClientException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>400</summary>
    public class BadRequestException : RestClientException
    {
        public BadRequestException(string message) : base(message)
        {
        }
    }

    /// <summary>401: the token is unknown, which also means the user was deleted on the server.</summary>
    public class UnauthorizedException : RestClientException
    {
        public UnauthorizedException() : base("Unauthorized")
        {
        }

        public UnauthorizedException(string message) : base(message)
        {
        }
    }

    /// <summary>403, with the server's error body.</summary>
    public class ForbiddenException : RestClientException
    {
        public ForbiddenException(string message, DefaultErrorResponse errorResponse) : base(message)
        {
            ErrorResponse = errorResponse;
        }

        public DefaultErrorResponse ErrorResponse { get; }

        /// <summary>
        /// A refusal without a code, or with the plain permission code, is about the user's rights;
        /// any other code names a rule of the object (locked, archived, ...).
        /// </summary>
        public bool IsPermissionRelated()
        {
            return ErrorResponse?.Code == null || ErrorResponse.Code == (int)ErrorResponseCode.PERMISSION_DENIED;
        }
    }

    /// <summary>404</summary>
    public class NotFoundException : RestClientException
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>406</summary>
    public class NotAcceptableException : RestClientException
    {
        public NotAcceptableException(string message) : base(message)
        {
        }
    }

    /// <summary>407</summary>
    public class ProxyAuthenticationException : RestClientException
    {
        public ProxyAuthenticationException(string message) : base(message)
        {
        }
    }

    /// <summary>416: the resume position of a download lies beyond the content.</summary>
    public class RequestedRangeNotSatisfiableException : RestClientException
    {
        public RequestedRangeNotSatisfiableException(string message) : base(message)
        {
        }
    }

    /// <summary>429</summary>
    public class TooManyRequestsException : RestClientException
    {
        public TooManyRequestsException(string message) : base(message)
        {
        }
    }

    /// <summary>409 on a document rename: the new name is the current one.</summary>
    public class NameUnchangedException : RestClientException
    {
        public NameUnchangedException(string message) : base(message)
        {
        }
    }

    /// <summary>409 on a folder create, rename or move.</summary>
    public class FolderAlreadyExistsException : RestClientException
    {
        public FolderAlreadyExistsException(string message) : base(message)
        {
        }
    }

    /// <summary>400 on a folder create, rename or move.</summary>
    public class InvalidFolderNameException : RestClientException
    {
        public InvalidFolderNameException(string message) : base(message)
        {
        }
    }

    /// <summary>The server could not be reached (no HTTP answer).</summary>
    public class NotConnectedException : RestClientException
    {
        public NotConnectedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A failure that may pass: the operation is tried again later (also 5xx).</summary>
    public class TemporaryException : RestClientException
    {
        public TemporaryException(string message) : base(message)
        {
        }

        public TemporaryException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A failure that trying again will not mend; the entry is marked with the error code.</summary>
    public class PermanentException : RestClientException
    {
        private readonly RegistryStatus errorCode;

        public PermanentException(string message, RegistryStatus errorCode) : base(message)
        {
            this.errorCode = errorCode;
        }

        public RegistryStatus GetErrorCode()
        {
            return errorCode;
        }
    }

    /// <summary>The password was right and a one-time code is asked for; pass Context on to AuthenticateTotp.</summary>
    public class MfaRequiredException : RestClientException
    {
        public MfaRequiredException(ExtendedOAuthContext context) : base("A one-time code is required")
        {
            Context = context;
        }

        public ExtendedOAuthContext Context { get; }
    }

    /// <summary>
    /// The codes of DefaultErrorResponse.Code in 403 answers. 309, 322 and 323 are also written as
    /// literals by their callers.
    /// </summary>
    public enum ErrorResponseCode
    {
        PERMISSION_DENIED = 300,
        REQUIRE_LOCK = 301,
        REQUIRE_ARCHIVED = 302,
        INVALID_UPLOAD_STATE = 303,
        COLLECTION_NOT_EMPTY = 309,
        FOLDER_LIMIT_REACHED = 310,
        FOLDER_DEPTH_LIMIT_REACHED = 311,
        LINK_SETTINGS_VIOLATED = 322,
        DATEV_UPLOAD_STATE = 323
    }
}
