namespace FenleVik.SignatureAgent.BusinessLogic
{
    /// <summary>
    ///   <para>Defines which cloud provider is deploying to.</para>
    /// </summary>
    public enum CloudDeploymentMode
    {
        /// <summary>
        /// <para>Not deploying to a cloud provider.</para>
        /// </summary>
        None,

        /// <summary>
        ///   <para>Office 365</para>
        /// </summary>
        Office365,

        /// <summary>
        ///   <para>Google Apps</para>
        /// </summary>
        GoogleApps
    }

    public enum DefaultAddressPolicy
    {
        Always,

        FirstRun,

        Never
    }

	/// <summary>
	/// The message body format/
	/// </summary>
	public enum MessageBodyFormat
	{
		None,
		Text,
		Rtf,
		Html
	}
}
