namespace FenleVik.SignatureAgent.AutoUpdate
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Indicates that checking for, downloading or installing an update failed.
    /// </summary>
    [Serializable]
    public class AutoUpdateException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AutoUpdateException"/> class.
        /// </summary>
        public AutoUpdateException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoUpdateException"/> class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public AutoUpdateException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoUpdateException"/> class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="innerException">The inner exception.</param>
        public AutoUpdateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <param name="info">
        /// The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.
        /// </param>
        /// <param name="context">
        /// The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.
        /// </param>
        /// <exception cref="T:System.ArgumentNullException">
        /// The <paramref name="info"/> parameter is null.
        /// </exception>
        /// <exception cref="T:System.Runtime.Serialization.SerializationException">
        /// The class name is null or <see cref="P:System.Exception.HResult"/> is zero (0).
        /// </exception>
        protected AutoUpdateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
