namespace FenleVik.SignatureAgent.BusinessLogic
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Indicates a service restart request during the middle of a signature merge.
    /// </summary>
    [Serializable]
    public class ServiceRestartException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceRestartException"/> class.
        /// </summary>
        public ServiceRestartException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceRestartException"/> class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public ServiceRestartException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceRestartException"/> class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServiceRestartException(string message, Exception innerException)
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
        protected ServiceRestartException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
