/*
 * Entry point that hands a new DownloadService to ServiceBase.Run, which blocks while the Service
 * Control Manager starts and stops it.
 */
#region Using Directives

using System.ServiceProcess;

#endregion

namespace FenleVik.SignatureAgent.SignatureDownloadService
{
    internal static class Program
    {
        #region Methods

        private static void Main()
        {
            // service operational code properly will be in the start method
            ServiceBase.Run(new DownloadService());
        }

        #endregion
    }
}
