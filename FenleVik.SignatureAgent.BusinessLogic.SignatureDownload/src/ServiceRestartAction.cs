/*
 * Lists three ways to act on a service: restart it, only stop it, or only start it.
 */
namespace FenleVik.SignatureAgent.BusinessLogic.SignatureDownload
{
    public enum ServiceRestartAction
    {
        Restart,
        StopOnly,
        StartOnly
    }
}
