using System.Xml.Serialization;

namespace FenleVik.SignatureAgent.BusinessLogic.SignatureDownload
{
    /// <summary>
    /// Represents a signature configuration.
    /// </summary>
    [XmlRoot("signatureConfig")]
    public class SignatureDownloadConfiguration
    {
        /// <summary>
        /// Gets or sets a value indicating whether to set the default signature; true if the signature should be set to default, otherwise false.
        /// </summary>
        [XmlElement("setDefaultSignature")]
        public bool SetDefaultSignature { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether the user is able to choose the reply/forward signature; true if the user is able to choose the reply/forward signature, otherwise false.
        /// </summary>
        [XmlElement("allowUserToChooseReplyForwardSignature")]
        public bool AllowUserToChooseReplyForwardSignature { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to disable image blocking in outgoing emails.
        /// </summary>
        [XmlElement("disableImageBlocking")]
        public bool DisableImageBlocking { get; set; } = false;
    }
}
