/*
 * Declares the failures the services raise. Every type derives from CloudException, so callers can
 * catch all cloud failures at once, and the cause stays in InnerException. Most types differ only
 * by their type name and forward a message and a cause. A few build the message:
 * CloudFileNotFoundException falls back to the file name, and CloudUnknownException appends an
 * error code.
 */
using System;

namespace CloudStorageService
{
    /// <summary>
    /// Base of the services' failures. The WebException (or other cause) is the inner exception.
    /// </summary>
    public class CloudException : Exception
    {
        /// <summary>
        /// Both arguments are optional. With no message, Exception supplies its default text naming
        /// the type.
        /// </summary>
        public CloudException(string message = null, Exception innerException = null) : base(message, innerException) { }
    }

    public class CloudFileNotFoundException : CloudException
    {
        /// <summary>
        /// The file name becomes the message. A call with one string picks this overload.
        /// </summary>
        public CloudFileNotFoundException(string fileName) : base(fileName) { }
        public CloudFileNotFoundException(string fileName, Exception innerException) : base(fileName, innerException) { }
        /// <summary>
        /// Only the cause is kept, so the message is the default one.
        /// </summary>
        public CloudFileNotFoundException(Exception innerException) : base(null, innerException) { }
        /// <summary>
        /// The message wins over the file name, and with both null the default text is used. Two
        /// strings, or none, pick this overload.
        /// </summary>
        public CloudFileNotFoundException(string message = null, string fileName = null, Exception webException = null) : base(message ?? fileName, webException) { }
    }

    public class CloudUnknownException : CloudException
    {
        /// <summary>
        /// The error code is added in parentheses: "Upload failed" with "InvalidArgument" gives
        /// "Upload failed (InvalidArgument)". With a null message and a code, the text starts with
        /// the space.
        /// </summary>
        public CloudUnknownException(string message = null, string errorCode = null, Exception webException = null) : base(errorCode == null ? message : message + " (" + errorCode + ")", webException) { }
        /// <summary>
        /// A string followed by an exception picks this overload, since an exception cannot stand
        /// in for the error code string.
        /// </summary>
        public CloudUnknownException(string message, Exception webException) : base(message, webException) { }
    }

    public class CloudNotModifiedException : CloudException
    {
        /// <summary>
        /// Both arguments are optional, like the base type's.
        /// </summary>
        public CloudNotModifiedException(string message = null, Exception webException = null) : base(message, webException) { }
    }

    /// <summary>
    /// Each type from here to the next block takes only the cause and leaves the message null, so
    /// the text is the default one.
    /// </summary>
    public class CloudInternalServerErrorException : CloudException { public CloudInternalServerErrorException(Exception webException = null) : base(null, webException) { } }
    public class CloudServiceUnavailableException : CloudException { public CloudServiceUnavailableException(Exception webException = null) : base(null, webException) { } }
    public class CloudNoNetworkConnnectionException : CloudException { public CloudNoNetworkConnnectionException(Exception webException = null) : base(null, webException) { } }
    public class CloudRequestEntityTooLargeException : CloudException { public CloudRequestEntityTooLargeException(Exception webException = null) : base(null, webException) { } }
    public class CloudConnectFailureException : CloudException { public CloudConnectFailureException(Exception webException = null) : base(null, webException) { } }
    public class CloudTimeOutException : CloudException { public CloudTimeOutException(Exception webException = null) : base(null, webException) { } }
    public class CloudReceiveFailureException : CloudException { public CloudReceiveFailureException(Exception webException = null) : base(null, webException) { } }
    public class CloudKeepAliveFailureException : CloudException { public CloudKeepAliveFailureException(Exception webException = null) : base(null, webException) { } }
    /// <summary>
    /// Unlike the types above, this one requires its cause.
    /// </summary>
    public class CloudConnectionClosedException : CloudException { public CloudConnectionClosedException(Exception innerException) : base(null, innerException) { } }

    public class CloudInvaildFileNameException : CloudException
    {
        /// <summary>
        /// Can be raised without a message or a cause.
        /// </summary>
        public CloudInvaildFileNameException() { }
        public CloudInvaildFileNameException(Exception innerException) : base(null, innerException) { }
        public CloudInvaildFileNameException(string message, Exception webException) : base(message, webException) { }
    }

    public class CloudPathTooLongException : CloudException
    {
        /// <summary>
        /// No parameterless form; a cause is needed even when the message is omitted.
        /// </summary>
        public CloudPathTooLongException(Exception innerException) : base(null, innerException) { }
        public CloudPathTooLongException(string message, Exception webException) : base(message, webException) { }
    }

    /// <summary>
    /// These types each require both a message and a cause.
    /// </summary>
    public class CloudForbiddenException : CloudException { public CloudForbiddenException(string message, Exception webException) : base(message, webException) { } }
    public class CloudDuplicateFileNameException : CloudException { public CloudDuplicateFileNameException(string message, Exception webException) : base(message, webException) { } }
    public class CloudNameTooLongException : CloudException { public CloudNameTooLongException(string message, Exception webException) : base(message, webException) { } }
    public class CloudPreconditionFailedException : CloudException { public CloudPreconditionFailedException(string message, Exception webException) : base(message, webException) { } }
    public class CloudArchiveFileNotSupportedException : CloudException { public CloudArchiveFileNotSupportedException(string message, Exception webException) : base(message, webException) { } }
    public class CloudRestrictedContentException : CloudException { public CloudRestrictedContentException(string message, Exception webException) : base(message, webException) { } }

    /// <summary>
    /// Message only, with no cause.
    /// </summary>
    public class CloudAccessDeniedException : CloudException { public CloudAccessDeniedException(string message) : base(message) { } }

    /// <summary>
    /// These carry nothing but their type, so their text is always the default one.
    /// </summary>
    public class CloudCreateFileNotSupportException : CloudException { }
    public class CloudCreateFolderNotSupportException : CloudException { }
    public class CloudDeleteNotSupportException : CloudException { }
    public class CloudMoveNotSupportException : CloudException { }
    public class CloudRenameNotSupportException : CloudException { }
    public class CloudShareFolderNotSupportException : CloudException { }
    public class CloudFileTypeBlockedException : CloudException { }
}
