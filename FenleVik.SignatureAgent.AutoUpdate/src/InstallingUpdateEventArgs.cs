using System;

namespace FenleVik.SignatureAgent.AutoUpdate
{
    /// <summary>
    /// Provides arguments for the InstallingUpdate event.
    /// </summary>
    public class InstallingUpdateEventArgs : EventArgs
    {
        public string InstallerArguments { get; set; }
    }
}
