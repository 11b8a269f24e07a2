/*
 * Defines an exception type for signature download failures; every constructor only forwards its
 * arguments to ApplicationException, so the class adds no state or behavior and callers recognize
 * it by type alone, including catch blocks written for ApplicationException.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace FenleVik.SignatureAgent.BusinessLogic.SignatureDownload
{
    /// <summary>
    /// The Serializable attribute, together with the protected constructor taking
    /// SerializationInfo, lets instances be serialized and restored; any field added later would
    /// also need to be written and read through that path.
    /// </summary>
    [Serializable()]
    public class SignatureDownloadException : ApplicationException
    {
        #region Constructors

        /// <summary>Creates a new <see cref="SignatureDownloadException"/>.</summary>
        public SignatureDownloadException() { }
        /// <summary>Creates a new <see cref="SignatureDownloadException"/> that contains the specified message.</summary>
        /// <param name="message">The message associated with the exception.</param>
        public SignatureDownloadException(string message) : base(message) { }
        /// <summary>Creates a new <see cref="SignatureDownloadException"/> that contains the specified message and inner exception.</summary>
        /// <param name="message">The message associated with the exception.</param>
        /// <param name="innerException">The inner exception associated with the exception.</param>
        public SignatureDownloadException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>Creates a new <see cref="SignatureDownloadException"/> from serialized data.</summary>
        /// <param name="info">The serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected SignatureDownloadException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        #endregion
    }
}
