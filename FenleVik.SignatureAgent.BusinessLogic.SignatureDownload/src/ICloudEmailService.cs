/*
 * Declares the one call that sends the HTML and plain-text signature bodies for a single address
 * to a cloud mail service.
 */
namespace FenleVik.SignatureAgent.BusinessLogic.SignatureDownload
{
    public interface ICloudEmailService
    {
        bool SetSignatures(string emailAddress, string htmlData, string textData);
    }
}
