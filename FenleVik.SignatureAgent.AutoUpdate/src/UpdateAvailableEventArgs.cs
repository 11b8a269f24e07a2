using System;

namespace FenleVik.SignatureAgent.AutoUpdate
{
    /// <summary>
    /// Provides data for the <see cref="AutoUpdateClient.UpdateAvailable"/> event.
    /// </summary>
    /// <seealso cref="AutoUpdateClient.UpdateAvailable"/>
    public class UpdateAvailableEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateAvailableEventArgs"/> class.
        /// </summary>
        /// <param name="autoUpdateResponse">The deserialized response from the AutoUpdate service.</param>
        public UpdateAvailableEventArgs(AutoUpdateResponse autoUpdateResponse)
        {
            AutoUpdateResponse = autoUpdateResponse;
        }

        /// <summary>
        /// Gets the deserialized response from the AutoUpdate service.
        /// </summary>
        public AutoUpdateResponse AutoUpdateResponse { get; }
    }
}
