namespace FenleVik.SignatureAgent.BusinessLogic
{
    /// <summary>
    /// Defines a class to hold metadata about a validated signature.
    /// </summary>
    public class SignatureValidationResult
    {
        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>The error message.</value>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether signature is setup.
        /// </summary>
        /// <value>
        ///   <c>true</c> if setup; otherwise, <c>false</c>.
        /// </value>
        public bool? IsSignatureSetup { get; set; }
    }
}
